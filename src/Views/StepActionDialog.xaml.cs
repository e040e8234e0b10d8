/*
 * Builds a tick list of BOOL outputs and markers for one step's entry or exit action, and
 * pre-ticks the ones the existing script already assigns. Lines it cannot match stay untouched in
 * the free-text box. _choices must exist before Apply runs, because Apply marks rows in that list.
 * On OK, BuildResult writes the script again from the ticked rows followed by the free text.
 * Result holds that script once DialogResult is true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Views;

public partial class StepActionDialog : ChromelessWindow
{
    public StepActionDialog(string stepLabel, bool entry,
                            IEnumerable<PlcVariable> variables, string current)
    {
        InitializeComponent();
        Title = entry ? "Indgangsaktion" : "Udgangsaktion";
        HeadlineText.Text = entry ? $"Indgangsaktion for trin {stepLabel}"
                                  : $"Udgangsaktion for trin {stepLabel}";
        BodyText.Text = entry
            ? "Det her sker én gang, i det øjeblik trinnet bliver aktivt."
            : "Det her sker én gang, når sekvensen forlader trinnet.";

        // Only what the PLC can set belongs on the menu — an input has no
        // business in it.
        _choices = variables
            .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .Where(variable => variable.Kind is VariableKind.Output or VariableKind.Marker)
            .Where(variable => string.IsNullOrWhiteSpace(variable.DataType)
                               || variable.DataType.Trim().Equals("BOOL", StringComparison.OrdinalIgnoreCase))
            .Select(variable => new Choice { Name = variable.Name.Trim(), KindLabel = variable.KindLabel })
            .ToList();

        // Runs after _choices is filled, because it ticks matching rows and sets their Set/Clear
        // state, and the bound checkboxes follow those changes.
        string other = Apply(current);

        var grouped = new CollectionViewSource { Source = _choices };
        // Groups rows by KindLabel, so the header template's Name binding shows the group's
        // KindLabel value, not a variable name.
        grouped.GroupDescriptions.Add(new PropertyGroupDescription("KindLabel"));
        VariableList.ItemsSource = grouped.View;

        // With no choices, the free-text box stays usable, so hand-written lines can still be
        // edited.
        EmptyText.Visibility = _choices.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        OtherBox.Text = other;
    }

    /// <summary>
    /// One row in the list. Selected enables the radio buttons, and SetTrue and SetFalse are two
    /// views of one field, so the two radio buttons bound to them never disagree.
    /// </summary>
    public sealed class Choice : ObservableObject
    {
        bool _selected;
        /// <summary>
        /// Starts true, so ticking a variable sets it until Nulstil is chosen.
        /// </summary>
        bool _setTrue = true;
        public bool Selected { get => _selected; set => Set(ref _selected, value); }
        /// <summary>True sets the variable; false clears it.</summary>
        public bool SetTrue
        {
            get => _setTrue;
            // Raises SetFalse as well, so the second radio button refreshes. It only does this
            // when Set reports that the value changed.
            set { if (Set(ref _setTrue, value)) OnPropertyChanged(nameof(SetFalse)); }
        }
        public bool SetFalse { get => !_setTrue; set => SetTrue = !value; }
        public string Name { get; init; } = "";
        public string KindLabel { get; init; } = "";
    }

    readonly List<Choice> _choices;

    /// <summary>
    /// Works out which of the known variables the current text already sets,
    /// and hands back whatever was not recognised — it needs to survive saving
    /// unchanged, so a rung written by hand is never silently thrown away.
    /// </summary>
    string Apply(string current)
    {
        var other = new List<string>();
        // A null script counts as empty. Splitting on '\n' alone leaves any '\r' behind, and Trim
        // removes it.
        foreach (string raw in (current ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            var found = ActionAssignment.Read(line);
            // A row matches only if Read recognises the line and its variable names a listed choice,
            // compared through StepNames.Same. A line naming an input never matches.
            Choice? match = found is { } f
                ? _choices.FirstOrDefault(candidate => StepNames.Same(candidate.Name, f.Variable))
                : null;

            // If two lines assign the same variable, the later one's value wins, and only one line
            // is written back for it.
            if (match is null) { other.Add(line); continue; }
            match.Selected = true;
            match.SetTrue = found!.Value.Value;
        }
        return string.Join(Environment.NewLine, other);
    }

    /// <summary>The script the box ends up holding — ticked variables first,
    /// in list order, then whatever was typed by hand.</summary>
    public string Result { get; private set; } = "";

    string BuildResult()
    {
        // Ticked rows come out in list order, not in the order they had in the original script.
        var lines = _choices.Where(choice => choice.Selected)
            .Select(choice => ActionAssignment.Write(choice.Name, choice.SetTrue)).ToList();

        // Blank lines typed by hand are dropped, and duplicates are kept.
        foreach (string raw in OtherBox.Text.Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length > 0) lines.Add(line);
        }
        return string.Join(Environment.NewLine, lines);
    }

    void OnAccept(object sender, RoutedEventArgs e)
    {
        // Result is only filled here, so closing without OK leaves it empty.
        Result = BuildResult();
        DialogResult = true;
    }
}
