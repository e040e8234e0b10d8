/*
 * The start screen: the diagrams in their folders, and the way into the editor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class StartView : UserControl
{
    public const string AppVersion = "1.0.0";

    private readonly DiagramStore _store;
    private LicenseState? _license;

    public event Action<SequenceDiagram>? OpenRequested;

    public StartView(DiagramStore store)
    {
        InitializeComponent();
        _store = store;
        VersionText.Text = "Sequence by RalleLix " + AppVersion;
    }

    /// <summary>Viser licensen nederst; et klik åbner licensdialogen.</summary>
    public void ShowLicense(LicenseState state)
    {
        _license = state;
        LicenseText.Text = state.ShortLabel;
    }

    private void OnLicenseClick(object sender, MouseButtonEventArgs e)
    {
        if (_license is null) return;
        var licenses = new LicenseManager();
        var dialog = new LicenseDialog(licenses, _license) { Owner = Window.GetWindow(this) };
        dialog.ShowDialog();
        if (!dialog.MayContinue)
        {
            Application.Current.Shutdown();
            return;
        }
        ShowLicense(licenses.Evaluate());
    }
}
