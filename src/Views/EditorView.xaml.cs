/*
 * Handles several editing interactions for the diagram editor control: typing conditions straight
 * onto links, highlighting where a variable is used, working out what a drag would drop onto, and
 * merging a dragged action block into a step. Each path turns a pointer position into a link-layer
 * hit or a block, then maps that back to a diagram element through its Id. The shared state is
 * `_editing` for the open condition editor, `_current` and `_highlighted` for the drag target, and
 * `_crossReference` for the variable being inspected. Each path reports its outcome through
 * `StatusText`.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;
using Point = System.Windows.Point;

namespace SequenceByRalleLix.Views;

/// <summary>
/// The visual diagram editor: a palette of block tools, the canvas and a property panel.
/// </summary>
public partial class EditorView : UserControl
{
    private readonly DiagramStore _store;
    /// <summary>
    /// Diagram whose elements and variables the methods below read and change in place.
    /// </summary>
    private readonly SequenceDiagram _diagram;

    private EditorTool _tool = EditorTool.Select;
    /// <summary>
    /// The single element whose `IsDropTarget` flag is set; `ShowDropTarget` and `ClearDropTarget`
    /// move or clear it so that no more than one block is flagged at a time.
    /// </summary>
    private DiagramElement? _highlighted;
    private DragMode _drag = DragMode.None;
    private LinkLayer.ReturnPart _returnPart;
    private Point _dragStart;
    private bool _hasUnsavedChanges;
    private bool _suppressSync;

    // The condition that is currently being edited on a link, if any.
    private LinkLayer.ConditionHit? _editing;

    private Point _panStart;
    private Point _panOrigin;

    // The variable whose uses are currently shown, if any.
    private string? _crossReference;

    private SequenceSimulator? _simulator;
    private bool _simulationPaused;
    private DispatcherTimer? _simulationClock;

    private const double ConditionSlack = 14;   // How close a dragged signal must come.
    private const double DropReleaseDistance = 12; // How far the pointer must leave the target before it is let go.

    private const double TimerBarWidth = 226;
    private const double GridSize = 20;
    private const double LinkSnapDistance = 190;
    private const double RelinkSnapDistance = 95;

    private const int MaxHistory = 60;
    private DispatcherTimer? _snapshotTimer;
    private bool _restoring;
    private RecoveryStore? _recovery;
    private DispatcherTimer? _autosaveTimer;

    private static Cursor? _grabCursor;

    private const double InsertedStepGap = 78;
    private const double DefaultStepWidth = 80;

    private DispatcherTimer? _noticeTimer;
    private string? _hoveredCondition;
    private ToolTip? _conditionTip;

    private ICollectionView? _variableView;
    private CollectionViewSource? _variableSource;
    private Point _variableDragStart;

    private const string StepToolFormat = "SequenceByRalleLix.StepTool";
    private Point _toolDragStart;
    private bool _toolDragArmed;
    private bool _toolDragging;

        /// <summary>
        /// Opens (or moves) the inline condition editor over the condition the pointer is
        /// on.  Returns false when that point is not on a link.
        /// </summary>
        private bool BeginEditCondition(Point position)
        {
            // Conditions cannot be edited while a simulation is running.
            if (Simulating)
            {
                return false;
            }

            var hit = Links.ConditionAt(position);
            if (hit is not { } found)
            {
                return false;
            }

            // The condition's on-screen area is needed to place the editor over it, so a hit
            // without an area is refused.
            if (Links.AreaOf(found) is not { } area)
            {
                return false;
            }

            // The step may no longer be in the diagram, in which case `Owner` gives null.
            var element = Owner(found);
            if (element == null)
            {
                return false;
            }

            // Any condition already open is saved first. This also clears `_editing` through
            // `CloseConditionEditor`, so moving straight to another condition keeps the earlier
            // text.
            CommitConditionEdit();

            _editing = found;
            // The starting text is kept so that `CommitConditionEdit` can tell whether anything
            // changed.
            _editingBefore = ConditionText(element, found.Slot);

            ConditionEditor.Text = _editingBefore;
            // The editor is at least 90 wide and otherwise 30 wider than the condition. For
            // example, an area 40 wide gives 90, and an area 100 wide gives 130.
            ConditionEditor.Width = Math.Max(90, area.Width + 30);
            Canvas.SetLeft(ConditionEditor, area.Left - 2);
            Canvas.SetTop(ConditionEditor, area.Top - 3);

            // The overlay grabs hits only while a condition is open, so the editor gets
            // the keyboard without trapping every click on the blank canvas.
            EditorOverlay.IsHitTestVisible = true;
            ConditionEditor.Visibility = Visibility.Visible;
            // Focus goes to the editor and all its text is selected, so that typing replaces the
            // old condition.
            ConditionEditor.Focus();
            ConditionEditor.SelectAll();

            StatusText.Text =
                $"Retter {SlotName(found.Slot)} på trin {Label(element)}. Enter gemmer, Esc fortryder.";
            return true;
        }

        /// <summary>
        /// `Focus()` moves keyboard focus back to the view, which raises the editor's lost-focus
        /// commit. By then `_editing` is already null, so an Escape cancel is not saved after all.
        /// `Handled` stops the key from reaching other handlers.
        /// </summary>
        private void OnConditionEditorKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CommitConditionEdit();
                Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                CancelConditionEdit();
                Focus();
                e.Handled = true;
            }
        }

    /// <summary>
    /// Clicking or tabbing away from the editor keeps what was typed.
    /// </summary>
    private void OnConditionEditorLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            CommitConditionEdit();
        }

    private void CommitConditionEdit()
        {
            if (_editing is not { } hit)
            {
                return;
            }

            // The text is trimmed, and an empty result clears the condition.
            var text = ConditionEditor.Text.Trim();
            // The editor closes before the owner is looked up, so it disappears even when the step
            // has been deleted meanwhile.
            CloseConditionEditor();

            var element = Owner(hit);
            if (element == null)
            {
                return;
            }

            // Losing focus calls in here too; writing the same text back would change nothing.
            if (text == _editingBefore)
            {
                return;
            }

            // The text is written back to the property that belongs to the slot. The property
            // panel and the variable highlights are then refreshed, because the new text may add
            // or remove a variable mention.
            SetConditionText(element, hit.Slot, text);
            SyncPropertyPanel();
            RefreshCrossReference();

            StatusText.Text = text.Length == 0
                ? $"{Capitalise(SlotName(hit.Slot))} på trin {Label(element)} er ryddet."
                : $"{Capitalise(SlotName(hit.Slot))} på trin {Label(element)}: {text}";
        }

    private void CancelConditionEdit()
        {
            // With no edit open the status line is left as it is.
            if (_editing == null)
            {
                return;
            }

            CloseConditionEditor();
            StatusText.Text = "Rettelsen er fortrudt.";
        }

    /// <summary>
    /// Resets `_editing` and turns off the overlay's hit testing, so clicks reach the canvas again.
    /// </summary>
    private void CloseConditionEditor()
        {
            _editing = null;
            ConditionEditor.Visibility = Visibility.Collapsed;
            EditorOverlay.IsHitTestVisible = false;
        }

    /// <summary>
    /// Any slot other than `Return` or `Branch`, including `Incoming`, maps to the step's plain
    /// `Condition`.
    /// </summary>
    private static string ConditionText(DiagramElement step, ConditionSlot slot) => slot switch
        {
            ConditionSlot.Return => step.ReturnCondition,
            ConditionSlot.Branch => step.BranchCondition,
            _ => step.Condition
        };

    /// <summary>
    /// Mirrors `ConditionText`: the slot chooses which property receives the text.
    /// </summary>
    private static void SetConditionText(DiagramElement step, ConditionSlot slot, string text)
        {
            switch (slot)
            {
                case ConditionSlot.Return:
                    step.ReturnCondition = text;
                    break;
                case ConditionSlot.Branch:
                    step.BranchCondition = text;
                    break;
                default:
                    step.Condition = text;
                    break;
            }
        }

#region Variable cross-reference

    /// <summary>
    /// Upper-cases only the first character using the current culture, so "betingelsen" becomes
    /// "Betingelsen". Empty text is returned as it is.
    /// </summary>
    private static string Capitalise(string text) =>
        text.Length == 0 ? text : char.ToUpper(text[0]) + text[1..];

    /// <summary>
    /// Every place the variable is used: in the conditions of steps and jumps, and as
    /// an output action on a step.
    /// </summary>
    private List<Usage> FindUsages(string name)
        {
            // The names of all declared variables are passed to the name scanner, so it knows
            // which names to look for.
            var known = _diagram.Variables.Select(variable => variable.Name).ToList();

            var found = new List<Usage>();

            // Matches ignore case, so a condition that writes the name in different letter case
            // still counts as a use.
            bool Mentions(string text) => VariableNames.NamesIn(text, known).Contains(name, StringComparer.CurrentCultureIgnoreCase);

            foreach (var element in _diagram.Elements)
            {
                // Only steps and jumps carry conditions or actions, so every other kind is
                // skipped.
                if (element.Kind is not (ElementKind.Step or ElementKind.Jump))
                {
                    continue;
                }

                if (Mentions(element.Condition))
                {
                    found.Add(new Usage(element, ConditionSlot.Incoming));
                }

                // A jump has only its incoming condition, so checking stops here for jumps.
                if (element.Kind != ElementKind.Step)
                {
                    continue;
                }

                // A return condition counts only while the step actually returns to start.
                if (element.ReturnsToStart && Mentions(element.ReturnCondition))
                {
                    found.Add(new Usage(element, ConditionSlot.Return));
                }

                if (Mentions(element.BranchCondition))
                {
                    found.Add(new Usage(element, ConditionSlot.Branch));
                }

                // A step that names the variable in several actions still yields one output entry,
                // and that entry has a null slot.
                if (element.Items.Select(StepAction.NameOf).Any(Mentions))
                {
                    found.Add(new Usage(element, null));
                }
            }

            return found;
        }

    private void ClearCrossReference()
        {
            if (_crossReference == null)
            {
                // Nothing is inspected, so the status line is left alone.
                return;
            }

            ShowCrossReference(null);
        }

    private void RefreshCrossReference()
        {
            // Runs the search again for the variable already on show, so the highlights follow
            // edits to the diagram.
            if (_crossReference is { } inspected)
            {
                ShowCrossReference(inspected);
            }
        }

    private void ShowCrossReference(string? name)
        {
            // All reference flags are cleared first, so elements that no longer use the variable
            // lose their highlight.
            foreach (var element in _diagram.Elements)
            {
                element.IsReferenced = false;
            }

            // A null or blank name turns inspection off and removes the link highlights without
            // touching the status line.
            if (string.IsNullOrWhiteSpace(name))
            {
                _crossReference = null;
                Links.ShowUsage(null);
                return;
            }

            _crossReference = name;
            var usages = FindUsages(name);

            // Output uses highlight the step itself. Condition uses go to the link layer as hits
            // on the matching slot.
            foreach (var usage in usages.Where(u => u.IsOutput))
            {
                usage.Element.IsReferenced = true;
            }

            Links.ShowUsage(usages.Where(u => !u.IsOutput).Select(u => new LinkLayer.ConditionHit(u.Element.Id, u.Slot!.Value)));
            StatusText.Text = DescribeUsages(name, usages);
        }

    /// <summary>
    /// Builds a status line such as "x bruges 2 udgange og 1 betingelse: …". No more than six
    /// places are listed, and " m.fl." is appended when there are more.
    /// </summary>
    private static string DescribeUsages(string name, List<Usage> usages)
        {
            if (usages.Count == 0)
            {
                return name + " bruges ikke i diagrammet endnu.";
            }

            var outputs = usages.Count(found => found.IsOutput);
            var conditions = usages.Count - outputs;

            var kinds = new List<string>();

            if (outputs > 0)
            {
                kinds.Add(outputs == 1 ? "1 udgang" : $"{outputs} udgange");
            }

            if (conditions > 0)
            {
                kinds.Add(conditions == 1 ? "1 betingelse" : $"{conditions} betingelser");
            }

            // Output places show only the step, and condition places show the slot as well.
            // `Distinct` folds repeats, for example two output entries on steps with the same
            // label.
            var places = usages
                .Select(found => found.IsOutput
                    ? $"trin {Label(found.Element)}"
                    : $"trin {Label(found.Element)} ({SlotName(found.Slot!.Value)})")
                .Distinct()
                .ToList();

            var more = places.Count > 6 ? " m.fl." : "";

            return $"{name} bruges {string.Join(" og ", kinds)}: {string.Join(", ", places.Take(6))}{more}";
        }
#endregion

#region Drag & drop
    /// <summary>
    /// The target under the pointer, or the last target found as long as the pointer
    /// is still within easy reach of it.
    /// </summary>
    private DropTarget StickyDropTarget(Point position)
        {
            var found = FindDropTarget(position);

            if (found != DropTarget.Nowhere)
            {
                // A new target found under the pointer becomes the remembered one.
                return _current = found;
            }

            // Nothing close enough is under the pointer.  The last target counts as
            // long as the pointer is still within easy reach of it.
            if (DistanceToCurrent(position) is { } distance && distance <= DropReleaseDistance)
            {
                // For example, with a release distance of 12, a pointer 8 outside the last block
                // keeps it as the target, while a pointer 15 outside loses it.
                return _current;
            }

            // Out of reach, the remembered target is reset to `Nowhere`.
            return _current = found;
        }

    private double? DistanceToCurrent(Point position)
        {
            var element = _current.Element;
            // Null is returned when there is no target or its element has left the diagram, and
            // `StickyDropTarget` then lets the target go.
            if (element == null || !_diagram.Elements.Contains(element))
            {
                return null;           // The target was deleted while it was being chased.
            }

            // A condition target is measured against its link label, and a block target against
            // its box.
            return _current.Kind == DropKind.Condition
                ? Links.DistanceToCondition(new LinkLayer.ConditionHit(element.Id, _current.Slot), position)
                : DistanceTo(element, position);
        }

    /// <summary>
    /// The priority is a condition directly under the pointer (distance 0), then a block that
    /// contains the pointer, then the nearest condition within `ConditionSlack` (14).
    /// </summary>
    private DropTarget FindDropTarget(Point position)
        {
            // A condition right under the pointer is offered first.
            if (Links.NearestCondition(position, ConditionSlack) is { Distance: 0 } near
                && Owner(near.Hit) is { } onCondition)
            {
                return new DropTarget(DropKind.Condition, onCondition, near.Hit.Slot);
            }

            // Then a block under the pointer, before a condition that is merely close by.
            if (DroppableElements().FirstOrDefault(element => Contains(element, position)) is { } target)
            {
                return new DropTarget(DropKind.Element, target, ConditionSlot.Incoming);
            }

            // The second query catches conditions that are close by but not touched, which lose
            // out to a block under the pointer.
            if (Links.NearestCondition(position, ConditionSlack) is { } hit
                && Owner(hit.Hit) is { } nearby)
            {
                return new DropTarget(DropKind.Condition, nearby, hit.Hit.Slot);
            }

            return DropTarget.Nowhere;
        }

    /// <summary>
    /// Finds the first element whose Id matches the hit's step Id, or gives null if there is none.
    /// </summary>
    private DiagramElement? Owner(LinkLayer.ConditionHit hit) =>
        _diagram.Elements.FirstOrDefault(element => element.Id == hit.StepId);

    /// <summary>
    /// Only steps and action blocks can take a dropped block.
    /// </summary>
    private IEnumerable<DiagramElement> DroppableElements() =>
        _diagram.Elements.Where(element => element.Kind is ElementKind.Step or ElementKind.ActionBlock);

    private static Rect Box(DiagramElement element)
        {
            var (left, top, right, bottom) = element.Bounds();
            // For a step, the box's top edge is taken from `Y` rather than from `Bounds`.
            if (element.Kind == ElementKind.Step)
            {
                top = element.Y;
            }

            // Width and height are clamped to zero, because a WPF `Rect` cannot be built with a
            // negative size.
            return new Rect(left, top, Math.Max(0, right - left), Math.Max(0, bottom - top));
        }

    private static bool Contains(DiagramElement element, Point point) => Box(element).Contains(point);

    private static double DistanceTo(DiagramElement element, Point point) =>
        LinkLayer.DistanceTo(Box(element), point);
#endregion

#region Drag showing which element is under the pointer, and what releasing now would do
    /// <summary>
    /// Only element targets flag a block, and only condition targets highlight a link, so switching
    /// between kinds clears the other highlight. The flags move only when the element actually
    /// changes.
    /// </summary>
    private void ShowDropTarget(DropTarget target)
        {
            var step = target.Kind == DropKind.Element ? target.Element : null;
            if (_highlighted != step)
            {
                if (_highlighted != null)
                {
                    _highlighted.IsDropTarget = false;
                }

                _highlighted = step;
                if (_highlighted != null)
                {
                    _highlighted.IsDropTarget = true;
                }
            }

            Links.HighlightedCondition = target.Kind == DropKind.Condition && target.Element is { } element
                ? new LinkLayer.ConditionHit(element.Id, target.Slot)
                : null;

            StatusText.Text = target.Kind switch
            {
                DropKind.Element when target.Element?.Kind == ElementKind.Step
                    => $"Slippes som udgang på trin {Label(target.Element)}.",
                DropKind.Element => "Slippes i aktionsblokken.",
                DropKind.Condition => $"Slippes i {SlotName(target.Slot)} på trin {Label(target.Element)}.",
                _ => "Slippes som en løs blok. Kom tættere på et trin for at hægte den på."
            };
        }

    /// <summary>
    /// Also resets the remembered sticky target, so the next drag does not start out holding on to
    /// an old one.
    /// </summary>
    private void ClearDropTarget()
        {
            _current = DropTarget.Nowhere;
            Links.HighlightedCondition = null;

            if (_highlighted == null)
            {
                return;
            }

            _highlighted.IsDropTarget = false;
            _highlighted = null;
        }
#endregion

#region Actions placed directly on a step
    /// <summary>
    /// The block counts as dragged only when exactly one element is selected and that element is an
    /// action block.
    /// </summary>
    private DiagramElement? DraggedActionBlock =>
        _selection.Count == 1 && _selection[0].Kind == ElementKind.ActionBlock
            ? _selection[0]
            : null;

    private DiagramElement? StepUnder(DiagramElement block)
        {
            // Sizes are raised to at least 1 so that a zero-sized block or step can still
            // intersect. When several steps overlap the block, the one whose centre is nearest
            // wins.
            var over = new Rect(block.X, block.Y, Math.Max(1, block.Width), Math.Max(1, block.Height));
            return _diagram.Elements
                .Where(element => element.Kind == ElementKind.Step)
                .Where(step => over.IntersectsWith(new Rect(step.X, step.Y, Math.Max(1, step.Width), Math.Max(1, step.Height))))
                .OrderBy(step => SquaredCentreDistance(block, step))
                .FirstOrDefault();
        }

    /// <summary>
    /// Squared distances order steps the same way true distances would, without needing a square
    /// root.
    /// </summary>
    private static double SquaredCentreDistance(DiagramElement a, DiagramElement b)
        {
            var x = a.X + a.Width / 2 - (b.X + b.Width / 2);
            var y = a.Y + a.Height / 2 - (b.Y + b.Height / 2);
            return x * x + y * y;
        }

    /// <summary>Shows the step the dragged action block would be merged into.</summary>
    private void ShowActionBlockTarget()
        {
            var block = DraggedActionBlock;
            if (block == null)
            {
                return;
            }

            var step = StepUnder(block);
            // With no step under the block, any earlier highlight is cleared.
            ShowDropTarget(step == null
                ? DropTarget.Nowhere
                : new DropTarget(DropKind.Element, step, ConditionSlot.Incoming));

            if (step != null)
            {
                StatusText.Text = "Slippes som udgange på trin " + Label(step) + ".";
            }
        }

    /// <summary>Takes the dragged block on when released on a step.</summary>
    private bool MergeActionBlock()
        {
            // Returning false leaves the drop to be handled as an ordinary move.
            var block = DraggedActionBlock;
            if (block == null)
            {
                return false;
            }

            var step = StepUnder(block);
            if (step == null)
            {
                return false;
            }

            // An action whose name is already on the step is not written onto it twice.
            var added = new List<string>();
            var already = new List<string>();
            // Blank items are dropped. The duplicate check also sees items added earlier in this
            // loop, so a name repeated in the block is written onto the step only once.
            foreach (var item in block.Items.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                var name = StepAction.NameOf(item);
                if (step.Items.Any(existing => StepNames.Same(StepAction.NameOf(existing), name)))
                {
                    already.Add(name);
                    continue;
                }

                step.Items.Add(item);
                added.Add(name);
            }

            // The block is removed even when every one of its actions was already on the step. The
            // step is then selected and rearranged.
            _diagram.Elements.Remove(block);
            ClearDropTarget();
            SetSelection(step);
            AutoArrangeIfEnabled();

            // Chooses the message from the two counts; for example, (0, 0) means the block held no
            // actions.
            StatusText.Text = (added.Count, already.Count) switch
            {
                (0, 0) => "Den tomme blok er lagt sammen med trin " + Label(step) + ".",
                (0, _) => $"Stod der allerede på trin {Label(step)}: {string.Join(", ", already)}.",
                (_, 0) => string.Join(", ", added) + " lagt på trin " + Label(step) + ".",
                _ => $"{string.Join(", ", added)} lagt på trin {Label(step)}. {string.Join(", ", already)} stod der allerede."
            };
            return true;
        }

    /// <summary>
    /// Shows "?" for a missing or blank label.
    /// </summary>
    private static string Label(DiagramElement? element) =>
        string.IsNullOrWhiteSpace(element?.Text) ? "?" : element.Text;

    /// <summary>
    /// Danish phrases that the status messages use for each slot; `Incoming` and any other slot
    /// read as "betingelsen".
    /// </summary>
    private static string SlotName(ConditionSlot slot) => slot switch
        {
            ConditionSlot.Return => "returbetingelsen",
            ConditionSlot.Branch => "den fælles betingelse",
            _ => "betingelsen"
        };
#endregion

    /// <summary>
    /// A simulation counts as running while a simulator exists.
    /// </summary>
    private bool Simulating => _simulator != null;
}
