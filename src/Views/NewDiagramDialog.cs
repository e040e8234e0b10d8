/*
 * Collects a name, description and author for a new diagram. On Opret it builds a SequenceDiagram
 * in Result, seeded with one initial step; Result stays null unless creation succeeds.
 */
using System.Windows;
using System.Windows.Controls;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Views;

/// <summary>Dialog til at oprette et nyt sekvensdiagram — navn samt valgfri beskrivelse og ansvarlig.</summary>
public partial class NewDiagramDialog : ChromelessWindow
{
    public SequenceDiagram? Result { get; private set; }

    public NewDiagramDialog()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            NameBox.Focus();
            // Selecting all lets typing replace any text already in the box.
            NameBox.SelectAll();
        };
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        // A name made only of spaces trims to empty and is rejected here, which keeps the dialog
        // open.
        if (name.Length == 0)
        {
            MessageDialog.Inform(this, "Nyt sekvensdiagram", "Diagrammet mangler et navn",
                "Skriv et navn i feltet foroven, så kan du finde diagrammet igen på startskærmen.");
            NameBox.Focus();
            return;
        }

        Result = new SequenceDiagram
        {
            Name = name,
            Description = DescriptionBox.Text.Trim(),
            Author = AuthorBox.Text.Trim()
        };
        // Start med initialtrinnet så brugeren ikke får et tomt lærred
        Result.Elements.Add(new DiagramElement
        {
            Kind = ElementKind.Step, X = 560, Y = 80, Width = 80, Height = 60, Text = "0", IsInitial = true
        });
        // Closes the modal dialog with Result already set.
        DialogResult = true;
    }
}
