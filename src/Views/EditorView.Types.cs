using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

public partial class EditorView : UserControl
{
    /// <summary>The place a drop landed on.</summary>
    private sealed partial record DropTarget
    {
        public static readonly DropTarget Nowhere = new(DropKind.Free, null, ConditionSlot.Incoming);
    }

    /// <summary>
    /// A switch in the Variables list, with its live state. "On" is set by holding the button.
    /// </summary>
    private sealed class SwitchRow : ObservableObject
    {
        private bool _isOn;

        public SwitchRow(string name, string detail)
        {
            Name = name;
            Detail = detail;
        }

        public string Name { get; }
        public string Detail { get; }

        public bool IsOn
        {
            get => _isOn;
            set => Set(ref _isOn, value);
        }
    }

    /// <summary>An elapsed-time timer in the Timers tab.</summary>
    private sealed class TimerRow : ObservableObject
    {
        private string _reading = "";
        private double _barWidth;
        private string _note = "";

        public TimerRow(string name) => Name = name;

        public string Name { get; }

        public string Reading
        {
            get => _reading;
            set => Set(ref _reading, value);
        }

        public double BarWidth
        {
            get => _barWidth;
            set => Set(ref _barWidth, value);
        }

        public string Note
        {
            get => _note;
            set
            {
                if (Set(ref _note, value)) OnPropertyChanged(nameof(HasNote));
            }
        }

        public bool HasNote => Note.Length > 0;
    }

    private sealed record ParentRow(string Id, string Label);

    /// <summary>One qualifier as a line of the block's summary.</summary>
    public sealed record ActionSummaryLine(string Name, string Value);

    /// <summary>Which kind of thing a drag is carrying.</summary>
    private enum DragMode
    {
        None,
        MoveElements,
        Marquee,
        DrawLine,
        Pan,
        ReturnLane
    }

    /// <summary>What the dragged thing would land on.</summary>
    private enum DropKind
    {
        /// <summary>Empty canvas.</summary>
        Free,

        /// <summary>A step, jump or action block.</summary>
        Element,

        /// <summary>Inside a transition condition.</summary>
        Condition
    }

    private enum EditorTool
    {
        Select,
        Step,
        ActionBlock,
        Transition,
        Line,
        Label,
        Jump,
        StepEntry,
        StepExit
    }
}
