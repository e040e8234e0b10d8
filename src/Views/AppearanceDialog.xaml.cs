/*
 * Edits a copy of the diagram's appearance: step colours, font, font size and corner radius. The
 * preview step reads the same resource keys as the canvas's templates. OK hands the copy back in
 * Result; any other way out leaves Result null.
 */
using System.Windows;
using System.Windows.Media;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Views;

public partial class AppearanceDialog : ChromelessWindow
{
    private readonly DiagramAppearance _editing;

    public DiagramAppearance? Result { get; private set; }

    public AppearanceDialog(DiagramAppearance appearance)
    {
        InitializeComponent();
        _editing = appearance.Clone();
        DataContext = _editing;
        FontBox.ItemsSource = Fonts.SystemFontFamilies.Select(family => family.Source).Order();
        _editing.PropertyChanged += (_, _) => EditorView.WriteAppearance(Resources, _editing);
        EditorView.WriteAppearance(Resources, _editing);
    }

    private void OnResetClick(object sender, RoutedEventArgs e) => _editing.ResetToDefaults();

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Result = _editing;
        DialogResult = true;
    }
}
