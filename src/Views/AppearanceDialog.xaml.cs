/*
 * Edits a copy of the diagram's appearance: step colours, font, font size and corner radius. The
 * preview step reads the same resource keys as the canvas's templates. OK hands the copy back in
 * Result; any other way out leaves Result null.
 */
using System.ComponentModel;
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
        _editing.PropertyChanged += OnEdited;
        ShowPreview();
    }

    private void OnEdited(object? sender, PropertyChangedEventArgs e) => ShowPreview();

    /// <summary>The resources the canvas's step template reads, from the copy being edited.</summary>
    private void ShowPreview()
    {
        Resources["StepFillBrush"] = EditorView.ToBrush(_editing.StepFill, DiagramAppearance.DefaultStepFill);
        Resources["StepStrokeBrush"] = EditorView.ToBrush(_editing.StepStroke, DiagramAppearance.DefaultStepStroke);
        Resources["DiagramFontFamily"] = new FontFamily(
            string.IsNullOrWhiteSpace(_editing.FontFamily) ? DiagramAppearance.DefaultFontFamily : _editing.FontFamily);
        Resources["DiagramFontSize"] = _editing.FontSize;
        Resources["StepCornerRadius"] = new CornerRadius(_editing.CornerRadius);
    }

    private void OnResetClick(object sender, RoutedEventArgs e) => _editing.ResetToDefaults();

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        Result = _editing;
        DialogResult = true;
    }
}
