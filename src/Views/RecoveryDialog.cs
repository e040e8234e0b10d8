/*
 * Lists the autosaved recovery items and words the headline, body and restore button for either
 * one item or several. The user's choice is recorded in ShouldRestore.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

/// <summary>Tilbyder at gendanne den seneste automatisk gemte snapshot for hvert diagram.</summary>
public partial class RecoveryDialog : ChromelessWindow
{
    /// <summary>Sand hvis brugeren valgte at gendanne kopierne.</summary>
    public bool ShouldRestore { get; private set; }

    public RecoveryDialog(IReadOnlyList<RecoveryItem> items)
    {
        InitializeComponent();
        ItemList.ItemsSource = items;
        // Any count other than 1, including 0, uses the plural text with the number inserted.
        HeadlineText.Text = items.Count == 1
            ? "Der er arbejde der ikke nåede at blive gemt"
            : $"{items.Count} diagrammer nåede ikke at blive gemt";
        BodyText.Text = items.Count == 1
            ? "Programmet gemmer løbende en kopi mens du arbejder. Denne kopi er nyere end det gemte diagram — sidste gang blev programmet vist ikke lukket normalt."
            : "Programmet gemmer løbende en kopi mens du arbejder. Disse kopier er nyere end de gemte diagrammer.";
        RestoreButton.Content = items.Count == 1 ? "Gendan" : "Gendan alle";
    }

    private void OnRestore(object sender, RoutedEventArgs e)
    {
        ShouldRestore = true;
        DialogResult = true;
    }

    private void OnDiscard(object sender, RoutedEventArgs e)
    {
        ShouldRestore = false;
        // Discard also sets DialogResult to true, so both buttons close the dialog the same way
        // and only ShouldRestore tells restore from discard.
        DialogResult = true;
    }

    protected override void CloseWithoutResult()
    {
        // Closing without a button counts as discard.
        ShouldRestore = false;
        base.CloseWithoutResult();
    }
}
