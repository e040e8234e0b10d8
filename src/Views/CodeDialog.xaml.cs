/*
 * Shows the code CodeGenerator writes for the diagram in the chosen dialect, with the generator's
 * notes below it, and saves it to a file or copies it. The licence gate stands in the editor, before
 * this dialog opens.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class CodeDialog : ChromelessWindow
{
    private readonly SequenceDiagram _diagram;
    private GeneratedCode? _code;

    public CodeDialog(SequenceDiagram diagram)
    {
        InitializeComponent();
        _diagram = diagram;
        DialectBox.SelectedIndex = 0;
    }

    private CodeDialect Dialect => (CodeDialect)Math.Max(0, DialectBox.SelectedIndex);

    private void OnDialectChanged(object sender, SelectionChangedEventArgs e)
    {
        _code = CodeGenerator.Generate(_diagram, Dialect);
        CodeBox.Text = _code.Text;
        NoteList.ItemsSource = _code.Notes;
    }

    private void OnCopyClick(object sender, RoutedEventArgs e)
    {
        if (_code != null) Clipboard.SetText(_code.Text);
    }

    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_code is null) return;
        var extension = _code.FileExtension;
        var dialog = new SaveFileDialog
        {
            Title = "Gem koden",
            FileName = DiagramStore.SafeName(_diagram.Name) + extension,
            Filter = $"{((ComboBoxItem)DialectBox.SelectedItem).Content} (*{extension})|*{extension}",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllText(dialog.FileName, _code.Text);
        }
        catch (Exception error)
        {
            MessageDialog.Inform(this, "Gem koden", "Filen kunne ikke skrives", error.Message, DialogSeverity.Warning);
        }
    }
}
