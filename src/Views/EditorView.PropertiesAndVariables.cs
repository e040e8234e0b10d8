/*
 * Backs the editor's property panel, step actions, branch insertion and variable list by writing
 * control values into the diagram model and keeping the panel in step. Most edit handlers act only
 * when exactly one element is in `_selection` and `_suppressSync` is clear, then often call
 * `AutoArrangeIfEnabled` and `SyncPropertyPanel`. Item rows are matched to `Items` by position, so
 * `_itemRows` must keep the same order as the selected element's `Items`. The variable list is
 * shown through a grouped, sorted, filtered view. Renaming a variable rewrites its name across the
 * diagram, and export picks its writer from the file-type filter the user chose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Win32;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class EditorView : UserControl
{
    /// <summary>
    /// Ignored while simulating. The command parameter must be a string, and only steps found under
    /// the clicked source are handled; the step becomes the sole selection before the dialog opens.
    /// </summary>
    private void OnEditStepActionCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (Simulating)
            return;

        if (e.Parameter is not string part)
            return;

        var step = ElementFromSource(e.OriginalSource as DependencyObject);
        if (step is null || step.Kind != ElementKind.Step)
            return;

        e.Handled = true;
        SetSelection(new[] { step });
        // Only the exact parameter "entry" opens the entry action; any other string, such as
        // "exit", opens the exit action.
        EditStepAction(step, part == "entry");
    }

    /// <summary>
    /// An out-of-range index is ignored. When the parsed qualifier already matches, nothing is
    /// written and the panel and status are left alone. Otherwise the line is rebuilt from the new
    /// qualifier and the existing action name, so only the qualifier changes.
    /// </summary>
    private void SetActionQualifier(DiagramElement owner, int index, string qualifier)
    {
        if (index < 0 || index >= owner.Items.Count)
            return;

        var action = StepAction.Parse(owner.Items[index]);
        if (action.Qualifier == qualifier)
            return;

        owner.Items[index] = StepAction.Line(qualifier, action.Name);
        SyncPropertyPanel();
        StatusText.Text = $"{action.Name} på trin {Label(owner)}: {qualifier} — {StepAction.Describe(qualifier)}.";
    }

    /// <summary>
    /// The handler looks up the row's position in `_itemRows` on every change rather than capturing
    /// `index`, so edits land on the right line after moves or removals. A row no longer in the
    /// list (-1), or past the end of `Items`, has its edit dropped.
    /// </summary>
    private ItemRow CreateItemRow(DiagramElement owner, int index)
    {
        var row = new ItemRow { Value = owner.Items[index] };
        row.PropertyChanged += (_, _) =>
        {
            var current = _itemRows.IndexOf(row);
            if (current < 0 || current >= owner.Items.Count)
                return;

            owner.Items[current] = row.Value;
        };
        return row;
    }

    private void OnElementTextChanged(object sender, TextChangedEventArgs e)
    {
        // Writes back only for a single selection and while `_suppressSync` is clear; the handlers
        // below follow the same guard.
        if (_suppressSync || _selection.Count != 1)
            return;
        _selection[0].Text = ElementTextBox.Text;
    }

    private void OnConditionChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;
        _selection[0].Condition = ConditionBox.Text;
    }

    private void OnInitialStepChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;
        _selection[0].IsInitial = InitialStepCheck.IsChecked == true;
    }

    private void OnBranchModeChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;

        // Any state other than checked (unchecked or null) gives `Alternative`.
        _selection[0].BranchMode = BranchSimultaneous.IsChecked == true
            ? BranchMode.Simultaneous
            : BranchMode.Alternative;
        AutoArrangeIfEnabled();
        SyncPropertyPanel();
    }

    private void OnBranchConditionChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;
        _selection[0].BranchCondition = BranchConditionBox.Text;
    }

    private void OnJoinModeChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;

        _selection[0].JoinMode = JoinSimultaneous.IsChecked == true
            ? BranchMode.Simultaneous
            : BranchMode.Alternative;
        AutoArrangeIfEnabled();
    }

    private void OnReturnToStartChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;

        _selection[0].ReturnsToStart = ReturnToStartCheck.IsChecked == true;
        SyncPropertyPanel();
    }

    private void OnReturnConditionChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;
        _selection[0].ReturnCondition = ReturnConditionBox.Text;
    }

    private void OnEditEntryActionClick(object sender, RoutedEventArgs e)
    {
        if (_selection.Count == 1 && _selection[0].Kind == ElementKind.Step)
            EditStepAction(_selection[0], entry: true);
    }

    private void OnEditExitActionClick(object sender, RoutedEventArgs e)
    {
        if (_selection.Count == 1 && _selection[0].Kind == ElementKind.Step)
            EditStepAction(_selection[0], entry: false);
    }

    /// <summary>
    /// Splits on '\n' and trims each piece, so "\r\n" endings lose the '\r', and blank lines are
    /// skipped. For example, "A\r\n\r\nB" yields the rows "A" and "B". A null or all-blank action
    /// gives a single "—" row, so the summary is never empty.
    /// </summary>
    private static List<ActionSummaryLine> ActionSummary(string? action)
    {
        var rows = new List<ActionSummaryLine>();
        foreach (var raw in (action ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;

            var assignment = ActionAssignment.Read(line);
            // Lines that `ActionAssignment.Read` recognises become a variable with TRUE or FALSE;
            // any other line is kept whole with an empty value.
            rows.Add(assignment is { } item
                ? new ActionSummaryLine(item.Variable, item.Value ? "TRUE" : "FALSE")
                : new ActionSummaryLine(line, ""));
        }

        if (rows.Count == 0)
            rows.Add(new ActionSummaryLine("—", ""));
        return rows;
    }

    private void InsertBranch(BranchMode mode)
    {
        // Needs exactly one selected step as the branch origin; otherwise a notice tells the user
        // what to mark.
        if (_selection.Count != 1 || _selection[0].Kind != ElementKind.Step)
        {
            Notice(mode == BranchMode.Simultaneous
                ? "Markér først det trin og-delingen skal gå ud fra."
                : "Markér først det trin eller-delingen skal gå ud fra.");
            return;
        }

        var parent = _selection[0];
        // A simultaneous branch is refused when any child of the step is a jump, because the
        // status text notes a jump never reaches the closing join.
        if (mode == BranchMode.Simultaneous &&
            BranchRules.ChildrenOf(parent, _diagram.Elements).Any(child => child.Kind == ElementKind.Jump))
        {
            Notice($"Trin {parent.Text} har allerede et spring under sig. En og-deling skal lukkes af en samling, og et spring når aldrig frem til den.");
            return;
        }

        parent.BranchMode = mode;

        var existing = _diagram.Elements.Where(element => element.ParentIds.Contains(parent.Id)).ToList();
        // New steps go to the right of existing children: the rightmost child edge plus 60, or,
        // with no children, the parent's bottom anchor X minus `DefaultStepWidth` minus 40. For
        // example, if the children's right edge is 300, the new steps start at 360 and 520 (before
        // snapping).
        var rightX = existing.Count > 0
            ? existing.Max(element => element.Bounds().Right) + 60
            : parent.BottomAnchor.X - DefaultStepWidth - 40;

        // Both new steps sit 90 below the parent's bottom edge.
        var y = parent.Y + parent.Height + 90;
        var added = new List<DiagramElement>();
        for (var index = 0; index < 2; index++)
        {
            var child = CreateElement(EditorTool.Step,
                Snap(new Point(Math.Max(0, rightX + index * 160), y)));
            _diagram.Elements.Add(child);
            child.SetParents(new[] { parent.Id });
            added.Add(child);
        }

        // The layout is arranged before `EnsureVisible`, so scrolling targets the first new step
        // where the layout put it.
        AutoArrangeIfEnabled();
        SetSelection(added);
        EnsureVisible(added[0]);

        StatusText.Text = mode == BranchMode.Simultaneous
            ? $"Og-deling efter trin {parent.Text}: trin {added[0].Text} og {added[1].Text} kører samtidig. "
              + "Skriv den fælles betingelse på delingen."
            : $"Eller-deling efter trin {parent.Text}: netop én af trin {added[0].Text} og {added[1].Text} kører. "
              + "Skriv en betingelse på hver gren.";
    }

    private void ShowActionMenu(DiagramElement step)
    {
        // Only named variables that are not inputs can receive actions.
        var variables = _diagram.Variables
            .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .Where(variable => variable.Kind != VariableKind.Input)
            .ToList();
        var menu = new ContextMenu { PlacementTarget = ActionTool, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        // With no usable variables, a disabled hint item is shown instead of qualifier submenus.
        if (variables.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "Opret først en udgang i variabellisten", IsEnabled = false });
            menu.IsOpen = true;
            return;
        }

        foreach (var qualifier in StepAction.Known)
        {
            var root = new MenuItem { Header = $"{qualifier}   —   {StepAction.Describe(qualifier)}" };
            foreach (var variable in variables)
            {
                var name = variable.Name.Trim();
                // Each foreach iteration captures its own `qualifier` and `name`, so every menu
                // item adds its own pair.
                var item = MenuItemFor(name, () => AddAction(step, StepAction.Line(qualifier, name), name));
                // A variable already used on this step under any qualifier is greyed out in every
                // submenu. Names are compared through `StepNames.Same` on the name parsed from
                // each existing line.
                item.IsEnabled = !step.Items.Any(existing => StepNames.Same(StepAction.NameOf(existing), name));
                root.Items.Add(item);
            }
            menu.Items.Add(root);
        }

        menu.IsOpen = true;
    }

    private void AddAction(DiagramElement step, string line, string name)
    {
        step.Items.Add(line);
        AutoArrangeIfEnabled();
        SetSelection(new[] { step });
        // The qualifier is read back from the built line, so the status text shows what was
        // actually stored.
        var qualifier = StepAction.QualifierOf(line);
        StatusText.Text = $"{name} lagt på trin {Label(step)} med {qualifier} — {StepAction.Describe(qualifier)}.";
    }

    private void EditStepAction(DiagramElement step, bool entry)
    {
        // The dialog starts from the current entry or exit action and is modal, owned by the
        // containing window. Cancelling leaves the step untouched.
        var dialog = new StepActionDialog(Label(step), entry, _diagram.Variables, entry ? step.EntryAction : step.ExitAction)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true)
            return;

        if (entry)
            step.EntryAction = dialog.Result;
        else
            step.ExitAction = dialog.Result;

        SetSelection(new[] { step });
        SyncPropertyPanel();
        var kind = entry ? "Indgangsaktionen" : "Udgangsaktionen";
        // A blank result is reported as cleared. Otherwise `Environment.NewLine` is flattened to
        // spaces so a multi-line action fits on one status line.
        StatusText.Text = string.IsNullOrWhiteSpace(dialog.Result)
            ? $"{kind} på trin {Label(step)} er ryddet."
            : $"{kind} på trin {Label(step)}: {dialog.Result.Replace(Environment.NewLine, " ")}";
    }

    private void OnAlternativeBranchClick(object sender, RoutedEventArgs e)
    {
        InsertBranch(BranchMode.Alternative);
    }

    private void OnSimultaneousBranchClick(object sender, RoutedEventArgs e)
    {
        InsertBranch(BranchMode.Simultaneous);
    }

    private void OnGeometryKeyDown(object sender, KeyEventArgs e)
    {
        // Enter commits the geometry boxes through the same path as `OnGeometryEdited`.
        if (e.Key == Key.Enter)
            OnGeometryEdited(sender, e);
    }

    private void OnGeometryEdited(object sender, RoutedEventArgs e)
    {
        if (_suppressSync || _selection.Count != 1)
            return;

        var element = _selection[0];
        var isLine = element.Kind == ElementKind.Line;

        // Each box is parsed on its own, so text that won't parse leaves only that field
        // unchanged.
        if (TryParse(PosXBox.Text, out var x)) element.X = x;
        if (TryParse(PosYBox.Text, out var y)) element.Y = y;
        // For lines, the width and height boxes hold the end point (`EndX`, `EndY`) rather than a
        // size.
        if (TryParse(SizeWBox.Text, out var width)) { if (isLine) element.EndX = width; else element.Width = width; }
        if (TryParse(SizeHBox.Text, out var height)) { if (isLine) element.EndY = height; else element.Height = height; }

        SyncPropertyPanel();
    }

    /// <summary>
    /// Tries the current culture first, then the invariant culture. Under a culture with a comma
    /// decimal separator, "12,5" succeeds on the first try. "12.5" fails there because
    /// `NumberStyles.Float` allows no group separators, then succeeds as 12.5 under the invariant
    /// culture.
    /// </summary>
    private static bool TryParse(string text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
        || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    private void OnAddItem(object sender, RoutedEventArgs e)
    {
        if (_selection.Count != 1)
            return;
        var kind = _selection[0].Kind;
        // Only steps and action blocks have editable item lines.
        if (kind != ElementKind.Step && kind != ElementKind.ActionBlock)
            return;

        _selection[0].Items.Add("Ny linje");
        AutoArrangeIfEnabled();
        SyncPropertyPanel();
    }

    private void OnRemoveItem(object sender, RoutedEventArgs e)
    {
        // The clicked button's `Tag` carries its `ItemRow`. The row's position in `_itemRows` is
        // taken as the index into the selected element's `Items`.
        if ((sender as FrameworkElement)?.Tag is not ItemRow row || _selection.Count != 1)
            return;
        var index = _itemRows.IndexOf(row);
        if (index < 0 || index >= _selection[0].Items.Count)
            return;

        _selection[0].Items.RemoveAt(index);
        AutoArrangeIfEnabled();
        SyncPropertyPanel();
    }

    private void OnMoveItemUp(object sender, RoutedEventArgs e) => MoveItem(sender, -1);

    private void OnMoveItemDown(object sender, RoutedEventArgs e) => MoveItem(sender, +1);

    /// <summary>
    /// `offset` is -1 or +1. Moving the first line up (target -1) or the last line down (target ==
    /// Count) does nothing.
    /// </summary>
    private void MoveItem(object sender, int offset)
    {
        if ((sender as FrameworkElement)?.Tag is not ItemRow row || _selection.Count != 1)
            return;
        var items = _selection[0].Items;
        var index = _itemRows.IndexOf(row);
        var target = index + offset;
        if (index < 0 || target < 0 || target >= items.Count)
            return;

        items.Move(index, target);
        SyncPropertyPanel();
    }

    /// <summary>
    /// Groups by `KindLabel` and sorts by `Kind`, then `Name`. `_variableView` stays null until
    /// this runs, which is why the search handler uses `?.`.
    /// </summary>
    private void BuildVariableView()
    {
        _variableSource = new CollectionViewSource { Source = _diagram.Variables };
        _variableSource.GroupDescriptions.Add(new PropertyGroupDescription(nameof(PlcVariable.KindLabel)));
        _variableSource.SortDescriptions.Add(new SortDescription(nameof(PlcVariable.Kind), ListSortDirection.Ascending));
        _variableSource.SortDescriptions.Add(new SortDescription(nameof(PlcVariable.Name), ListSortDirection.Ascending));

        _variableView = _variableSource.View;
        _variableView.Filter = MatchesSearch;
        VariableList.ItemsSource = _variableView;
        UpdateVariableHint();
    }

    private bool MatchesSearch(object item)
    {
        // An empty or whitespace search shows every variable.
        var text = VariableSearch.Text?.Trim();
        if (string.IsNullOrEmpty(text))
            return true;

        // Otherwise a variable matches on a case-insensitive substring of its name, address or
        // comment; items that are not `PlcVariable` are hidden.
        return item is PlcVariable variable
               && (variable.Name.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                   || variable.Address.Contains(text, StringComparison.CurrentCultureIgnoreCase)
                   || variable.Comment.Contains(text, StringComparison.CurrentCultureIgnoreCase));
    }

    private void UpdateVariableHint()
    {
        NoVariablesHint.Visibility = _diagram.Variables.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnVariableSearchChanged(object sender, TextChangedEventArgs e) => _variableView?.Refresh();

    private void OnNewVariableClick(object sender, RoutedEventArgs e)
    {
        var dialog = new VariableDialog(null, _diagram.Variables) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is null)
            return;

        // The dialog's result is added to the list and then selected, so the view shows the new
        // entry.
        _diagram.Variables.Add(dialog.Result);
        VariableList.SelectedItem = dialog.Result;
    }

    private void OnEditVariableClick(object sender, RoutedEventArgs e) => EditSelectedVariable();

    private void OnVariableDoubleClick(object sender, MouseButtonEventArgs e) => EditSelectedVariable();

    private void EditSelectedVariable()
    {
        if (VariableList.SelectedItem is not PlcVariable variable)
            return;

        var dialog = new VariableDialog(variable, _diagram.Variables) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true || dialog.Result is null)
            return;

        var oldName = variable.Name;
        // The dialog's result is copied into the existing object rather than replacing it, so the
        // list keeps the same instance; `oldName` is captured first so the rename can find the old
        // references.
        variable.CopyFrom(dialog.Result);

        // Omdøber man en variabel, retter vi den samtidig i diagrammets linjer og betingelser.
        var renamed = RenameInDiagram(oldName, variable.Name);
        // Refreshing re-applies grouping, sorting and filtering after the name or kind may have
        // changed.
        _variableView?.Refresh();
        MarkDirty();

        if (renamed > 0)
            StatusText.Text = $"“{oldName}” omdøbt til “{variable.Name}” — {renamed} steder i diagrammet er rettet med.";
    }

    /// <summary>
    /// Retter alle linjer og betingelser der peger på <paramref name="oldName"/>.
    /// </summary>
    private int RenameInDiagram(string oldName, string newName)
    {
        // A blank old name or an unchanged name touches nothing and returns 0. The count is the
        // number of changed fields or lines, not occurrences: a line naming the variable twice
        // counts once, and a step whose item line and condition both name it counts 2.
        if (string.IsNullOrWhiteSpace(oldName) || oldName == newName)
            return 0;

        var changed = 0;

        // Reads a field through `read` and calls `write` only when `VariableNames.Replace` changed
        // the text. It returns 1 or 0 so the caller can add it to the count.
        int ReplaceIn(DiagramElement element, Func<string> read, Action<string> write)
        {
            var current = read();
            var fixedText = VariableNames.Replace(current, oldName, newName);
            if (fixedText == current)
                return 0;

            write(fixedText);
            return 1;
        }

        foreach (var element in _diagram.Elements)
        {
            // Item lines are indexed, so they are rewritten in place by position rather than
            // through `ReplaceIn`.
            for (var i = 0; i < element.Items.Count; i++)
            {
                var fixedLine = VariableNames.Replace(element.Items[i], oldName, newName);
                if (fixedLine != element.Items[i])
                {
                    element.Items[i] = fixedLine;
                    changed++;
                }
            }

            changed += ReplaceIn(element, () => element.Condition, value => element.Condition = value);
            changed += ReplaceIn(element, () => element.ReturnCondition, value => element.ReturnCondition = value);
            changed += ReplaceIn(element, () => element.BranchCondition, value => element.BranchCondition = value);
            changed += ReplaceIn(element, () => element.EntryAction, value => element.EntryAction = value);
            changed += ReplaceIn(element, () => element.ExitAction, value => element.ExitAction = value);
        }

        // The panel is re-synced only when something changed, so a selected element's boxes show
        // the new name.
        if (changed > 0)
            SyncPropertyPanel();

        return changed;
    }

    private void OnExportVariablesClick(object sender, RoutedEventArgs e)
    {
        // An empty variable list ends with an info message before any file dialog opens.
        if (_diagram.Variables.Count == 0)
        {
            MessageDialog.Inform(Window.GetWindow(this), "Eksportér variabler",
                "Der er ingen variabler at eksportere", "Opret dine ind- og udgange først.", DialogSeverity.Info);
            return;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Eksportér variabler",
            FileName = SafeFileName(_diagram.Name),
            Filter = "Tagtabel til TIA Portal (*.xml)|*.xml|"
                     + "Tagtabel til TIA Portal, med kommentarer (*.xlsx)|*.xlsx|"
                     + "Variabelliste til CODESYS (*.xml)|*.xml|"
                     + "CSV til Excel og andre (*.csv)|*.csv",
            DefaultExt = ".xml"
        };
        if (dialog.ShowDialog() != true)
            return;

        // Variables are exported ordered by kind, then by name, ignoring case under the current
        // culture.
        var ordered = _diagram.Variables
            .OrderBy(variable => variable.Kind)
            .ThenBy(variable => variable.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

        try
        {
            // `FilterIndex` is 1-based in the order of `Filter`: 1 is TIA XML, 2 is TIA Excel, 3
            // is CODESYS and 4 is CSV. The tag table name comes from the file name, so saving
            // "Station.xlsx" with filter 2 gives the tag table "Station".
            if (dialog.FilterIndex <= 2)
            {
                var tagTable = Path.GetFileNameWithoutExtension(dialog.FileName);
                if (string.IsNullOrWhiteSpace(tagTable))
                    tagTable = "Default tag table";

                var result = dialog.FilterIndex == 1
                    ? TiaExport.WriteXml(ordered, dialog.FileName, tagTable)
                    : TiaExport.Write(ordered, dialog.FileName, tagTable);

                ReportTiaExport(result, dialog.FilterIndex == 1, tagTable);
            }
            else if (dialog.FilterIndex == 3)
            {
                var name = Path.GetFileNameWithoutExtension(dialog.FileName);
                if (string.IsNullOrWhiteSpace(name))
                    name = "Variabler";

                // Written as UTF-8 without a byte order mark (`UTF8Encoding(false)`).
                File.WriteAllText(dialog.FileName, PlcOpenVariableExport.Write(ordered, name), new UTF8Encoding(false));
                StatusText.Text = $"{ordered.Count} variabler eksporteret til CODESYS.";
                MessageDialog.Inform(Window.GetWindow(this), "Eksportér variabler",
                    ordered.Count == 1 ? "1 variabel er skrevet til listen “" + name + "”" : $"{ordered.Count} variabler er skrevet til listen “{name}”",
                    "Filen er en PLCopen-variabelliste. I CODESYS hentes den ind med Projekt → Importér → PLCopen XML, og lander som en global variabelliste du kan bruge med det samme.",
                    DialogSeverity.Info);
            }
            else
            {
                File.WriteAllText(dialog.FileName, VariableCsv.Write(ordered), VariableCsv.FileEncoding);
                StatusText.Text = $"{ordered.Count} variabler eksporteret som CSV.";
            }
        }
        catch (Exception exception)
        {
            MessageDialog.Inform(Window.GetWindow(this), "Eksportér variabler",
                "Filen kunne ikke skrives", exception.Message, DialogSeverity.Warning);
        }
    }

    /// <summary>
    /// The status line counts only exported variables. The message lists adjusted entries, then
    /// skipped ones, then a note on XML comments when `asXml` is set and anything was exported. The
    /// heading and severity switch to a warning when any variable was skipped.
    /// </summary>
    private void ReportTiaExport(TiaExportResult result, bool asXml, string tagTable)
    {
        StatusText.Text = $"{result.Exported} variabler eksporteret til TIA Portal.";

        var message = new StringBuilder();
        message.Append(result.Exported == 1 ? "1 variabel er skrevet" : $"{result.Exported} variabler er skrevet");
        message.Append($" til tagtabellen “{tagTable}”.");

        if (result.Adjusted.Count > 0)
        {
            message.AppendLine();
            message.AppendLine();
            message.AppendLine("Rettet undervejs:");
            foreach (var line in result.Adjusted)
                message.AppendLine("· " + line);
        }

        if (result.Skipped.Count > 0)
        {
            message.AppendLine();
            message.AppendLine(result.Skipped.Count == 1
                ? "Én kom ikke med, fordi TIA ville afvise den:"
                : $"{result.Skipped.Count} kom ikke med, fordi TIA ville afvise dem:");
            foreach (var line in result.Skipped)
                message.AppendLine("· " + line);
        }

        if (asXml && result.Exported > 0)
        {
            message.AppendLine();
            message.AppendLine("XML-formatet har ikke plads til kommentarer. Skal de med, så vælg Excel-formatet i stedet.");
        }

        message.AppendLine();
        message.Append("I TIA Portal: højreklik på PLC-tags → Importér, og vælg filen. Vil du have et andet tabelnavn, så kald filen det i stedet.");

        MessageDialog.Inform(Window.GetWindow(this), "Eksportér variabler",
            result.Skipped.Count == 0 ? "Tagtabellen er gemt" : "Tagtabellen er gemt, men ikke alt kom med",
            message.ToString(),
            result.Skipped.Count == 0 ? DialogSeverity.Info : DialogSeverity.Warning);
    }
}
