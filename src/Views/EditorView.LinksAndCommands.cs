/*
 * Finishes canvas drags and manages the links between steps, plus the toolbar commands and their
 * dialogs. While a single step or jump is being moved, UpdatePendingLink (driven by mouse moves)
 * asks FindLinkCandidate for the nearest step it could hang under, scoring each one with
 * LinkDistance and excluding the child's own descendants found by Descendants; the result is
 * parked in Links.PendingLink. OnCanvasMouseUp then commits that link unless MergeActionBlock
 * takes the drop, and resets the shared _drag state. The same parent-id links are edited directly
 * through the add/remove-parent buttons, AddParallelBranch and InsertJump, while hovering a
 * condition shows a tooltip describing the variables it names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

/// <summary>The sequence editor: the diagram canvas with its tools, the links between steps, and the
/// dialogs opened from the toolbar.</summary>
public partial class EditorView : UserControl
{
    /// <summary>
    /// Ends whatever drag OnCanvasMouseDown started, dispatching on _drag, then returns _drag to
    /// None so the next mouse move goes back to hover handling.
    /// </summary>
    private void OnCanvasMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Mouse-ups with no drag, such as the click that placed an element from the palette, have
        // nothing to finish.
        if (_drag == DragMode.None)
            return;
        // Capture is released before any branch runs, so an early return inside a case cannot
        // leave the canvas holding the mouse.
        DiagramCanvas.ReleaseMouseCapture();

        switch (_drag)
        {
            case DragMode.MoveElements:
                // An action element dropped on a step becomes that step's own doing rather than a link underneath it.
                if (!MergeActionBlock())
                    CommitPendingLink();
                // Runs whether the drop merged, linked or did neither, so the drop highlight shown
                // during the move never outlives the drag.
                ClearDropTarget();
                break;

            case DragMode.ReturnLane:
                // Clearing the part keeps a later UpdateCursor from picking a resize cursor for a
                // detour that is no longer being dragged.
                _returnPart = LinkLayer.ReturnPart.None;
                break;

            case DragMode.Marquee:
                var rect = new Rect(Canvas.GetLeft(Marquee), Canvas.GetTop(Marquee), Marquee.Width, Marquee.Height);
                Marquee.Visibility = Visibility.Collapsed;
                // A press with almost no movement (3 units or less either way) is treated as a
                // click; the selection stays as OnCanvasMouseDown left it, i.e. cleared unless
                // Shift was held.
                if (rect.Width > 3 && rect.Height > 3)
                {
                    // Any overlap with the rectangle selects an element, not only full
                    // containment; the hits replace the selection, even when Shift was held at the
                    // press.
                    var hits = _diagram.Elements
                        .Where(element => new Rect(element.X, element.Y, element.Width, element.Height).IntersectsWith(rect))
                        .ToList();
                    SetSelection(hits);
                }
                break;

            case DragMode.DrawLine:
                LinePreview.Visibility = Visibility.Collapsed;
                var start = new Point(LinePreview.X1, LinePreview.Y1);
                var end = new Point(LinePreview.X2, LinePreview.Y2);
                // Drags shorter than one grid cell are discarded, so a stray click with the line
                // tool draws nothing, yet the tool still falls back to Select below.
                if ((end - start).Length >= GridSize)
                {
                    var line = new DiagramElement { Kind = ElementKind.Line, X = start.X, Y = start.Y, EndX = end.X, EndY = end.Y };
                    _diagram.Elements.Add(line);
                    SetSelection(new[] { line });
                }
                SelectTool();
                break;
        }

        _drag = DragMode.None;
        _dragOrigins.Clear();
        UpdateCursor();
    }

    /// <summary>
    /// Only steps and jumps take part in parent links; other kinds are never offered as children by
    /// the link logic.
    /// </summary>
    private static bool CanLink(DiagramElement element) => element.Kind is ElementKind.Step or ElementKind.Jump;

    /// <summary>Works out which element the selected one would be dropped under. IEC does not have forks and
    /// joins as diagram shapes, so the link <i>is</i> the branching: dropping an element inside another
    /// element's column attaches it under that one, and dropping two elements inside the same column
    /// gives them one parent.</summary>
    private void UpdatePendingLink()
    {
        // Cleared first so a link found on an earlier mouse move never survives a move that no
        // longer qualifies.
        Links.PendingLink = null;
        // Needs exactly one selected step or jump; moving a group never relinks anything.
        if (_selection.Count != 1 || !CanLink(_selection[0]))
            return;

        var child = _selection[0];
        var parent = FindLinkCandidate(child);
        // No pending link when nothing is near or when the candidate is already a parent, so the
        // status text is left alone in those cases.
        if (parent == null || child.ParentIds.Contains(parent.Id))
            return;
        Links.PendingLink = (parent, child);

        // The message distinguishes a jump, a step with no parent yet (it will follow), and a step
        // that already has a parent (it will be moved under the new one).
        StatusText.Text = child.Kind == ElementKind.Jump
            ? $"Slippes her hænger springet under trin {parent.Text}."
            : child.ParentIds.Count == 0
                ? $"Slippes her følger trin {child.Text} efter trin {parent.Text}."
                : $"Slippes her flyttes trin {child.Text} om under trin {parent.Text}.";
    }

    /// <summary>
    /// Called on mouse-up after a move; turns the link shown while dragging into real parent ids.
    /// </summary>
    private void CommitPendingLink()
    {
        if (Links.PendingLink is { } link)
        {
            // Passes only the new parent's id, matching the status text that the element now
            // follows that step.
            link.To.SetParents(link.From.Id);
            StatusText.Text = link.To.Kind == ElementKind.Jump
                ? $"Springet hænger nu under trin {link.From.Text}."
                : $"Trin {link.To.Text} følger nu efter trin {link.From.Text}.";
            AutoArrangeIfEnabled();
        }
        // Cleared in every case so the preview line disappears even when nothing was committed.
        Links.PendingLink = null;
    }

    /// <summary>The step an element would be dropped under, or <c>null</c>. An element that already hangs
    /// under a step has to come closer, and another step only wins when it is clearly nearer than that
    /// parent.</summary>
    private DiagramElement? FindLinkCandidate(DiagramElement child)
    {
        // A step shared by several parents is not relinked by dragging.
        if (child.ParentIds.Count > 1)
            return null;

        // Putting an element under one of its own descendants would make a loop.
        var beneath = Descendants(child);

        // The current parent among steps, if any; it decides both the search reach and whether a
        // rival must beat it.
        var ownParent = _diagram.Elements.FirstOrDefault(element =>
            element.Kind == ElementKind.Step && child.ParentIds.Contains(element.Id));
        // An unlinked element snaps from LinkSnapDistance, one that already has a parent from
        // RelinkSnapDistance.
        var reach = ownParent == null ? LinkSnapDistance : RelinkSnapDistance;

        DiagramElement? best = null;
        var bestDistance = double.MaxValue;
        foreach (var parent in _diagram.Elements)
        {
            // The child itself and every step beneath it are skipped, since hanging under them
            // would close a loop.
            if (parent.Kind != ElementKind.Step || ReferenceEquals(parent, child) || beneath.Contains(parent.Id))
                continue;
            var distance = LinkDistance(child, parent, reach);
            // Strictly nearer wins, so on a tie the earlier element in the diagram list is kept.
            if (distance >= bestDistance)
                continue;
            bestDistance = distance;
            best = parent;
        }

        // With no own parent, the nearest step in reach is returned as is.
        if (best == null || ownParent == null)
            return best;

        // The element stays under its own parent unless another step is clearly the nearer one.
        if (ReferenceEquals(best, ownParent))
            return null;
        // A rival must score under 60 % of the own parent's distance, measured with unlimited
        // reach; e.g. own parent at 50 needs a rival below 30, so small wobbles while dragging do
        // not flip the parent.
        return bestDistance < LinkDistance(child, ownParent, double.MaxValue) * 0.6
            ? best
            : null;
    }

    /// <summary>How far <paramref name="child"/> is from being dropped under <paramref name="parent"/>,
    /// or infinity when it cannot be.</summary>
    private static double LinkDistance(DiagramElement child, DiagramElement parent, double reach)
    {
        // Compares the child's top anchor with the parent's bottom anchor, the two points a link
        // would join.
        var childTop = child.TopAnchor;
        var parentBottom = parent.BottomAnchor;
        var below = childTop.Y - parentBottom.Y;
        // The child must sit at least 4 units below the parent and no further than reach; above,
        // overlapping or too far away gives infinity.
        if (below < 4 || below > reach)
            return double.PositiveInfinity;

        // Horizontal offset is checked against the same reach as the vertical one.
        var across = Math.Abs(childTop.X - parentBottom.X);
        if (across > reach)
            return double.PositiveInfinity;
        // Sideways distance is weighted by 0.45 so elements straight below are preferred; e.g.
        // below 30 and across 20 gives sqrt(900 + 180) ≈ 32.9.
        return Math.Sqrt(below * below + across * across * 0.45);
    }

    /// <summary>
    /// Breadth-first walk over steps whose ParentIds contain an id already reached, giving the ids
    /// of every step beneath root.
    /// </summary>
    private HashSet<string> Descendants(DiagramElement root)
    {
        var found = new HashSet<string>();
        var queue = new Queue<string>();
        queue.Enqueue(root.Id);
        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            foreach (var candidate in _diagram.Elements)
            {
                if (candidate.Kind != ElementKind.Step || !candidate.ParentIds.Contains(id))
                    continue;
                // HashSet.Add returns false for an id already found, so a step reached through two
                // parents is queued once and the walk ends.
                if (found.Add(candidate.Id))
                    queue.Enqueue(candidate.Id);
            }
        }
        // Root itself is not in the set unless a step beneath it lists it as a parent.
        return found;
    }

    private void OnRemoveParentClick(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the id of the parent to remove; anything else, or a selection
        // other than one element, does nothing.
        if (_selection.Count != 1 || (sender as FrameworkElement)?.Tag is not string parentId)
            return;
        _selection[0].RemoveParent(parentId);
        AutoArrangeIfEnabled();
        SyncPropertyPanel();
    }

    private void OnAddParentClick(object sender, RoutedEventArgs e)
    {
        // Only a single selected step or jump can get another parent.
        if (_selection.Count != 1 || !CanLink(_selection[0]))
            return;
        var step = _selection[0];
        // Descendants are excluded from the menu because adding one as parent would make a loop.
        var beneath = Descendants(step);

        // Offers every other step that is not beneath the selection and not already a parent,
        // listed top to bottom by Y.
        var candidates = _diagram.Elements
            .Where(element => element.Kind == ElementKind.Step
                              && !ReferenceEquals(element, step)
                              && !beneath.Contains(element.Id)
                              && !step.ParentIds.Contains(element.Id))
            .OrderBy(element => element.Y)
            .ToList();

        var menu = new ContextMenu { PlacementTarget = AddParentButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // An empty list still opens a menu, with one disabled entry explaining there is nothing to
        // add.
        if (candidates.Count == 0)
        {
            menu.Items.Add(new MenuItem { Header = "Ingen trin kan tilføjes", IsEnabled = false });
        }
        else
        {
            foreach (var candidate in candidates)
            {
                var label = string.IsNullOrWhiteSpace(candidate.Text) ? "Trin" : $"Trin {candidate.Text}";
                // Each entry's action captures its own candidate and label, and adds a parent
                // rather than replacing the existing ones.
                menu.Items.Add(MenuItemFor(label, () =>
                {
                    step.AddParent(candidate.Id);
                    AutoArrangeIfEnabled();
                    SyncPropertyPanel();
                    StatusText.Text = $"Trin {step.Text} følger nu også efter {label.ToLowerInvariant()}.";
                }));
            }
        }
        menu.IsOpen = true;
    }

    /// <summary>Draws another step beside the selected one, sharing its parents, so the two become
    /// alternative branches.</summary>
    private void AddParallelBranch()
    {
        // Needs exactly one step; anything else only shows the notice.
        if (_selection.Count != 1 || _selection[0].Kind != ElementKind.Step)
        {
            Notice("Markér først det trin du vil have en gren ved siden af.");
            return;
        }

        var step = _selection[0];
        // To the right of the step, at its height.
        var beside = new Point(step.Bounds().Right + 60, step.Y);
        // Placed 60 units right of the step's bounds at its Y, snapped like any palette placement.
        var branch = CreateElement(EditorTool.Step, Snap(beside));
        _diagram.Elements.Add(branch);
        // A step with no parents gives a branch with no parents either, which the second status
        // message explains.
        if (step.ParentIds.Count > 0)
            branch.SetParents(step.ParentIds.ToArray());

        AutoArrangeIfEnabled();
        SetSelection(new[] { branch });
        EnsureVisible(branch);
        StatusText.Text = step.ParentIds.Count > 0
            ? $"Trin {branch.Text} oprettet som gren ved siden af trin {step.Text}."
            : $"Trin {branch.Text} oprettet ved siden af trin {step.Text}. Trin {step.Text} har ingen forgænger at dele.";
    }

    /// <summary>Shows the variables of the condition under the pointer. The tooltip is only changed when
    /// the pointer moves on to another condition.</summary>
    private void UpdateConditionTooltip(Point position)
    {
        // Hit-testing is delegated to the link layer, which reports the owning step id and which
        // of its condition slots is under the pointer.
        var hit = Links.ConditionAt(position);
        // The key joins step id and slot, so moving within one condition does not rebuild the
        // tooltip; null equals null, so leaving conditions closes the tip once.
        var key = hit == null ? null : $"{hit.Value.StepId}|{hit.Value.Slot}";
        if (key == _hoveredCondition)
            return;
        _hoveredCondition = key;

        // A hit whose step is no longer in the diagram closes the tip like an empty spot.
        if (hit is not { } found
            || _diagram.Elements.FirstOrDefault(el => el.Id == found.StepId) is not { } owner)
        {
            ShowConditionTip(null);
            return;
        }

        // Return and Branch slots read their own conditions; every other slot reads the step's
        // main condition.
        var condition = found.Slot switch
        {
            ConditionSlot.Return => owner.ReturnCondition,
            ConditionSlot.Branch => owner.BranchCondition,
            _ => owner.Condition
        };
        // A condition naming no known variables yields null, which closes the tip.
        ShowConditionTip(DescribeCondition(condition));
    }

    /// <summary>
    /// A null text closes the tooltip; otherwise the one shared ToolTip is created on first use and
    /// refilled.
    /// </summary>
    private void ShowConditionTip(string? text)
    {
        if (text == null)
        {
            if (_conditionTip != null)
                _conditionTip.IsOpen = false;
            return;
        }

        // Offset from the pointer by ConditionSlack and GridSize so the tip does not sit under the
        // cursor.
        _conditionTip ??= new ToolTip
        {
            Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
            HorizontalOffset = ConditionSlack,
            VerticalOffset = GridSize,
            StaysOpen = true,
            MaxWidth = 360
        };
        _conditionTip.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        _conditionTip.PlacementTarget = DiagramCanvas;
        // Closing before reopening makes the popup place itself again at the current pointer
        // position, since the Mouse placement is taken when it opens.
        _conditionTip.IsOpen = false;
        _conditionTip.IsOpen = true;
    }

    /// <summary>Spells a switching condition out: every variable it names, with address, kind, preset and
    /// comment, in the order they appear in the condition.</summary>
    private string? DescribeCondition(string? condition)
    {
        // Blank or null conditions describe nothing.
        if (string.IsNullOrWhiteSpace(condition))
            return null;

        // Variables with blank names are left out so they never match text in a condition.
        var names = _diagram.Variables.Select(variable => variable.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        // Each name found in the condition is paired with its first whole-name position and the
        // variable it names, compared case-insensitively.
        var entries = VariableNames.NamesIn(condition, names)
            .Select(name => (index: VariableNames.IndexOfWholeName(condition, name), variable: _diagram.Variables.First(variable =>
                string.Equals(variable.Name, name, StringComparison.CurrentCultureIgnoreCase))))
            .ToList();
        if (entries.Count == 0)
            return null;

        // Ordered by where each name occurs, so the tip reads in the same order as the condition.
        return string.Join("\n\n", entries.OrderBy(entry => entry.index).Select(entry => DescribeVariable(entry.variable)));
    }

    /// <summary>
    /// Builds a heading of name, address, kind and preset joined by dots, skipping blank address or
    /// preset, with the comment or a placeholder on the next line.
    /// </summary>
    internal static string DescribeVariable(PlcVariable variable)
    {
        var details = new List<string> { variable.Name };
        if (!string.IsNullOrWhiteSpace(variable.Address))
            details.Add(variable.Address.Trim());
        details.Add(variable.KindLabel);
        if (!string.IsNullOrWhiteSpace(variable.Preset))
            details.Add(variable.Preset.Trim());

        var heading = string.Join("  ·  ", details);
        return string.IsNullOrWhiteSpace(variable.Comment) ? $"{heading}\n(ingen kommentar)" : $"{heading}\n{variable.Comment.Trim()}";
    }

    private void OnFunctionsClick(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = FunctionsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };

        // The first selected step, if any, is the one the jump is inserted after; with none the
        // jump is placed free.
        var after = _selection.FirstOrDefault(element => element.Kind == ElementKind.Step);
        menu.Items.Add(MenuItemFor(after == null ? "Indsæt spring" : $"Indsæt spring efter trin {after.Text}", () => InsertJump(after)));

        // The reset entry only appears when at least one of the three return-line positions has
        // been dragged away from its default.
        if (_diagram.ReturnLane.HasValue || _diagram.ReturnBottom.HasValue || _diagram.ReturnTop.HasValue)
        {
            menu.Items.Add(MenuItemFor("Sæt returstregen tilbage", () =>
            {
                // Both the diagram and the link layer are cleared so the drawing matches the saved
                // model straight away.
                _diagram.ReturnLane = null;
                _diagram.ReturnBottom = null;
                _diagram.ReturnTop = null;
                Links.ReturnLane = null;
                Links.ReturnBottom = null;
                Links.ReturnTop = null;
                StatusText.Text = "Returstregen finder selv sin plads igen.";
            }));
        }

        menu.Items.Add(new Separator());
        // The drawing tools are armed through SetTool, which shows a notice when no palette button
        // carries that tool.
        var drawing = new MenuItem { Header = "Tegnemodus" };
        drawing.Items.Add(MenuItemFor("Transition", () => SetTool(EditorTool.Transition)));
        drawing.Items.Add(MenuItemFor("Linje", () => SetTool(EditorTool.Line)));
        drawing.Items.Add(MenuItemFor("Tekst", () => SetTool(EditorTool.Label)));
        menu.Items.Add(drawing);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Flere funktioner er på vej", IsEnabled = false });

        menu.IsOpen = true;
    }

    /// <summary>Inserts a jump, under the given step when there is one. It points at the initial step
    /// until another target is written.</summary>
    private void InsertJump(DiagramElement? after)
    {
        // The jump's default target is the initial step's text, or empty text when there is no
        // initial step.
        var jump = CreateElement(EditorTool.Jump, JumpPlacement(after));
        jump.Text = _diagram.Elements.FirstOrDefault(element => element.Kind == ElementKind.Step && element.IsInitial)?.Text ?? "";
        _diagram.Elements.Add(jump);
        // Links the jump under the step when there is one; a free jump stays unlinked until
        // dragged under a branch.
        if (after != null)
            jump.SetParents(after.Id);
        AutoArrangeIfEnabled();

        SetSelection(new[] { jump });
        EnsureVisible(jump);
        // Focusing and selecting all of the text box lets typing replace the default target at
        // once.
        ElementTextBox.Focus();
        ElementTextBox.SelectAll();
        StatusText.Text = after == null
            ? "Spring indsat. Skriv hvilket trin der springes til, og træk det hen under en gren."
            : $"Spring indsat efter trin {after.Text}. Skriv hvilket trin der springes til.";
    }

    /// <summary>Where a new jump goes: centred under the step when nothing follows it yet, otherwise to the
    /// right of what does, level with the highest of those.</summary>
    private Point JumpPlacement(DiagramElement? after)
    {
        // Uses the same footprint as the palette ghost, 120 wide, so positions are computed on the
        // jump's real size.
        var footprint = ToolFootprint(EditorTool.Jump);
        // With no step, the jump goes centred horizontally on the canvas at Y 120.
        if (after == null)
            return Snap(new Point(_diagram.CanvasWidth / 2 - footprint.Width / 2, 120));

        // Siblings are all elements already hanging under the step, of any kind.
        var siblings = _diagram.Elements.Where(element => element.ParentIds.Contains(after.Id)).ToList();
        // Nothing below yet: centred under the step's bottom anchor, 90 below it, e.g. anchor X
        // 300 gives X 240, never left of 0.
        if (siblings.Count == 0)
            return Snap(new Point(Math.Max(0, after.BottomAnchor.X - footprint.Width / 2), after.Y + after.Height + 90));

        // Otherwise 60 right of the rightmost sibling, level with the topmost one.
        var top = siblings.Min(sibling => sibling.Y);
        var right = siblings.Max(sibling => sibling.Bounds().Right) + 60;
        return Snap(new Point(Math.Max(0, right), top));
    }

    private void OnHelpClick(object sender, RoutedEventArgs e)
    {
        ShowHelp();
    }

    private void ShowHelp(string? topic = null)
    {
        new HelpDialog(topic) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void OnGenerateCodeClick(object sender, RoutedEventArgs e)
    {
        // The licence is checked before validation, so an unlicensed user gets the upgrade message
        // rather than a list of errors.
        if (!new LicenseManager(null).Evaluate().CanGenerateCode)
        {
            MessageDialog.Inform(Window.GetWindow(this), "Generér kode", "Kodegenerering hører til Premium",
                "Din licens dækker alt det øvrige — tegning, simulering, gennemgang, udskrift og PDF. Kode til SCL, Structured Text og PLCopen til CODESYS kræver en Premium-licens.\n\nDu kan opgradere ved at betale forskellen. Skriv til sekvens@vendor.example, så får du en ny nøgle — dine sekvenser er de samme filer, og der er ingenting at flytte.",
                DialogSeverity.Info);
            return;
        }

        // Only errors block generation; warnings do not.
        var errors = DiagramValidator.Check(_diagram).Where(issue => issue.Severity == IssueSeverity.Error).ToList();
        if (errors.Count > 0)
        {
            // At most four error titles are listed, then a count of the rest, e.g. six errors show
            // four lines and "… og 2 mere".
            var list = string.Join("\n", errors.Take(4).Select(issue => "· " + issue.Title));
            if (errors.Count > 4)
                list += $"\n· … og {errors.Count - 4} mere";
            // Confirming opens the full validation dialog, where the user can jump to the faulty
            // element.
            if (MessageDialog.Confirm(Window.GetWindow(this), "Generér kode",
                    errors.Count == 1 ? "Sekvensen har en fejl der skal rettes først" : $"Sekvensen har {errors.Count} fejl der skal rettes først",
                    "Koden ville ikke svare til det du har tegnet:\n\n" + list, "Vis fejlene", "Luk", false))
                OnValidateClick(sender, e);
            return;
        }

        new CodeDialog(_diagram) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void OnValidateClick(object sender, RoutedEventArgs e)
    {
        var issues = DiagramValidator.Check(_diagram);
        var dialog = new ValidationDialog(issues) { Owner = Window.GetWindow(this) };
        // A true dialog result means the user chose an issue to go to.
        var navigate = dialog.ShowDialog() == true;

        var errors = issues.Count(issue => issue.Severity == IssueSeverity.Error);
        var warnings = issues.Count(issue => issue.Severity == IssueSeverity.Warning);
        StatusText.Text = errors == 0 && warnings == 0
            ? "Gennemgang: intet at bemærke."
            : $"Gennemgang: {errors} fejl og {warnings} advarsler.";

        // The dialog names the element by id; an element deleted meanwhile is simply not found and
        // nothing happens.
        if (!navigate || dialog.NavigateTo is not string elementId)
            return;
        var target = _diagram.Elements.FirstOrDefault(element => element.Id == elementId);
        if (target == null)
            return;
        SetSelection(new[] { target });
        EnsureVisible(target);
    }

    private void OnTidyClick(object sender, RoutedEventArgs e)
    {
        Tidy();
    }

    private void OnAppearanceClick(object sender, RoutedEventArgs e)
    {
        var dialog = new AppearanceDialog(_diagram.Appearance) { Owner = Window.GetWindow(this) };
        // Cancelling or a missing result leaves the appearance untouched.
        if (dialog.ShowDialog() != true || dialog.Result == null)
            return;

        // Copied into the diagram's existing appearance object rather than replacing it, then
        // redrawn and marked as unsaved.
        _diagram.Appearance.CopyFrom(dialog.Result);
        ApplyAppearance();
        MarkDirty();
        StatusText.Text = "Diagrammets udseende er opdateret.";
    }
}
