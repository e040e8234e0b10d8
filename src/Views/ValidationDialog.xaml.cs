/*
 * Counts the issues by severity to choose the headline and summary, and shows every issue in one
 * list, with a Vis button where it points at an element. Clicking Vis records that issue's ElementId
 * and closes the dialog. Hints never make the headline report a problem, but they still show the list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Views;

/// <summary>
/// What the diagram inspector found, and a way to get to each finding. Lists
/// everything at once — a commissioning engineer wants the whole picture, not
/// one finding per trip to this window.
/// </summary>
public partial class ValidationDialog : ChromelessWindow
{
    /// <summary>The id of the element to bring into view when the dialog
    /// closes — set by the Vis button, null otherwise.</summary>
    public string? NavigateTo { get; private set; }

    public ValidationDialog(IReadOnlyList<DiagramIssue> issues)
    {
        InitializeComponent();

        // Issues are shown in the order they arrive.
        IssueList.ItemsSource = issues;

        int errors = issues.Count(issue => issue.Severity == IssueSeverity.Error);
        int warnings = issues.Count(issue => issue.Severity == IssueSeverity.Warning);
        int hints = issues.Count(issue => issue.Severity == IssueSeverity.Hint);

        // Hints are left out, so with only hints the headline reads as fine while the list still
        // shows them.
        bool clean = errors == 0 && warnings == 0;
        HeadlineText.Text = clean ? "Diagrammet ser rigtigt ud" : "Der er noget at se på";
        SummaryText.Text = Describe(errors, warnings, hints);
        // Uses the total count, hints included, so exactly one of the two panels is visible.
        AllGoodPanel.Visibility = issues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ListPanel.Visibility = issues.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Example: errors 2, warnings 1, hints 3 gives "2 fejl, 1 advarsel og 3 bemærkninger". Errors
    /// 0, warnings 1, hints 0 gives "1 advarsel". Only these three severities are counted.
    /// </summary>
    static string Describe(int errors, int warnings, int hints)
    {
        if (errors == 0 && warnings == 0 && hints == 0) return "Gennemgangen fandt ingenting at bemærke.";

        var parts = new List<string>();
        if (errors > 0) parts.Add(errors == 1 ? "1 fejl" : $"{errors} fejl");
        if (warnings > 0) parts.Add(warnings == 1 ? "1 advarsel" : $"{warnings} advarsler");
        if (hints > 0) parts.Add(hints == 1 ? "1 bemærkning" : $"{hints} bemærkninger");

        // Commas go between every part except the last, which is joined with "og".
        string phrase = parts.Count == 1 ? parts[0]
            : string.Join(", ", parts.Take(parts.Count - 1)) + " og " + parts[^1];

        // The extra sentence is added only when at least one error was found.
        return errors > 0 ? $"Gennemgangen fandt {phrase}. Fejlene forhindrer sekvensen i at fungere."
                          : $"Gennemgangen fandt {phrase}.";
    }

    void OnShowClick(object sender, RoutedEventArgs e)
    {
        // Tag is bound to ElementId, so a null ElementId makes the click do nothing and
        // leaves the dialog open.
        if (sender is not FrameworkElement { Tag: string elementId }) return;
        NavigateTo = elementId;
        // Closing any other way leaves NavigateTo null.
        DialogResult = true;
    }
}
