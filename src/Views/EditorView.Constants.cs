/*
 * Declares the editor control's fixed timing intervals, a set of display-only property names, and
 * two small private record types for property usages and drop targets.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

/// <summary>
/// The editor proper: readable tool rail, property inspector with
/// form fields, variable management, a styled steps/arrows canvas, and the
/// simulation runtime panel.
/// </summary>
public partial class EditorView : UserControl
{
    /// <summary>
    /// At 200 milliseconds this interval works out to five per second.
    /// </summary>
    private static readonly TimeSpan ScanInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// Built with nameof, so renaming any of these four DiagramElement properties keeps the set in
    /// step.
    /// </summary>
    private static readonly HashSet<string> DisplayOnly = new() { nameof(DiagramElement.IsSelected), nameof(DiagramElement.IsActive), nameof(DiagramElement.IsReferenced), nameof(DiagramElement.IsDropTarget) };
    private static readonly TimeSpan SnapshotDelay = TimeSpan.FromMilliseconds(700);
    private static readonly TimeSpan AutosaveInterval = TimeSpan.FromSeconds(45);
    private static readonly TimeSpan NoticeTime = TimeSpan.FromSeconds(4);
    /// <summary>
    /// A usage without a condition slot counts as an output.
    /// </summary>
    private readonly record struct Usage(DiagramElement Element, ConditionSlot? Slot) { public bool IsOutput => Slot is null; }
    private sealed partial record DropTarget(DropKind Kind, DiagramElement? Element, ConditionSlot Slot);
}
