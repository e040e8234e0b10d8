/*
 * Wires up the editor's change tracking, autosave, undo/redo history, status line and tool
 * switching. Any edit to the diagram, its appearance, variables, elements or element items goes
 * through MarkDirty, which flags unsaved work and restarts the snapshot timer. When the timer
 * fires after a quiet spell, CommitSnapshot serializes the diagram and, if it changed, pushes the
 * previous serialized state onto the undo list. Undo and Redo first commit any pending edit, then
 * swap serialized states and Restore copies one back into the existing diagram object while
 * _restoring suppresses new snapshots. A separate timer writes a recovery copy at intervals while
 * changes are unsaved.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace SequenceByRalleLix.Views;

/// <summary>
/// Tegnefladen til et sekvensdiagram.
/// </summary>
public partial class EditorView
{
    /// <summary>
    /// Raised by OnBackClick once unsaved changes have been saved or discarded, or when there were
    /// none.
    /// </summary>
    public event Action? CloseRequested;

    private string _editingBefore = "";
    private DropTarget _current = DropTarget.Nowhere;

    private readonly ObservableCollection<SwitchRow> _switchRows = [];
    private readonly ObservableCollection<TimerRow> _timerRows = [];

    private readonly List<DiagramElement> _selection = [];
    private readonly ObservableCollection<ItemRow> _itemRows = new();
    private Dictionary<DiagramElement, (double X, double Y, double EndX, double EndY)> _dragOrigins = new();

    /// <summary>
    /// Both lists hold serialized diagram states, and _snapshot is the state at the last commit.
    /// After an edit from A to B is committed, _undoHistory ends with A and _snapshot is B.
    /// </summary>
    private readonly List<string> _undoHistory = new();
    private readonly List<string> _redoHistory = new();
    private string _snapshot = "";

    public EditorView(DiagramStore store, SequenceDiagram diagram)
    {
        // HookHistory runs before HookChangeTracking, so the snapshot timer exists and the
        // baseline snapshot is taken before any change can be scheduled.
        InitializeComponent();
        _store = store;
        _diagram = diagram;
        DataContext = diagram;
        LogoHost.Content = BrandLogo.CreateMark(26);
        // Links is given the diagram's own Elements collection, which is one reason Restore
        // refills this collection instead of swapping in a new diagram.
        Links.Elements = diagram.Elements;
        Links.ReturnLane = diagram.ReturnLane;

        CommandBindings.Add(new CommandBinding(DiagramCommands.RemoveAction, OnRemoveActionCommand));
        CommandBindings.Add(new CommandBinding(DiagramCommands.EditAction, OnEditActionCommand));
        CommandBindings.Add(new CommandBinding(DiagramCommands.EditStepAction, OnEditStepActionCommand));

        ItemsEditor.ItemsSource = _itemRows;
        BuildVariableView();
        HookHistory();
        HookChangeTracking();
        HookAutosave();
        AutoLayoutCheck.IsChecked = diagram.AutoLayout;
        ApplyAppearance();
        SelectTool();

        DiagramCanvas.MouseLeave += (_, _) =>
        {
            _hoveredCondition = null;
            ShowConditionTip(null);
            GhostRoot.Visibility = Visibility.Collapsed;
        };

        Loaded += (_, _) =>
        {
            Focus();
            UpdateStatus();
            // A freshly opened diagram is shown as saved until the first edit calls MarkDirty.
            UpdateSaveStatus(true);
            ScrollToDiagram();
        };

        PreviewKeyDown += OnKeyDown;
    }

    private void HookChangeTracking()
    {
        _diagram.PropertyChanged += (_, _) => MarkDirty();
        _diagram.Appearance.PropertyChanged += (_, _) => MarkDirty();
        _diagram.Variables.CollectionChanged += (_, _) =>
        {
            MarkDirty();
            UpdateVariableHint();
        };

        foreach (DiagramElement element in _diagram.Elements)
        {
            Track(element);
        }

        // Elements added later are subscribed and removed ones unsubscribed, so only elements in
        // the collection mark the diagram dirty through their handlers.
        _diagram.Elements.CollectionChanged += (_, e) =>
        {
            foreach (DiagramElement added in e.NewItems ?? Array.Empty<object>())
            {
                Track(added);
            }

            foreach (DiagramElement removed in e.OldItems ?? Array.Empty<object>())
            {
                Untrack(removed);
            }

            MarkDirty();
            UpdateStatus();
        };
    }

    private void Track(DiagramElement element)
    {
        element.PropertyChanged += OnElementChanged;
        element.Items.CollectionChanged += OnElementItemsChanged;
    }

    private void Untrack(DiagramElement element)
    {
        element.PropertyChanged -= OnElementChanged;
        element.Items.CollectionChanged -= OnElementItemsChanged;
    }

    private void OnElementChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Properties in DisplayOnly change with selection, simulation and drop highlighting, not
        // with the content, so they are not treated as edits.
        if (e.PropertyName is not null && DisplayOnly.Contains(e.PropertyName))
        {
            return;
        }

        MarkDirty();
    }

    private void OnElementItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => MarkDirty();

    private void MarkDirty()
    {
        _hasUnsavedChanges = true;
        UpdateSaveStatus(false);
        // Every edit restarts the snapshot delay, so a burst of edits becomes one undo step.
        ScheduleSnapshot();
    }

    // ==========================================================
    //  AUTOGEM
    // ==========================================================

    /// <summary>
    /// Skriver med faste mellemrum en genoprettelseskopi af tegningen
    /// når der er ændringer der ikke er gemt.
    /// </summary>
    private void HookAutosave()
    {
        _recovery = new RecoveryStore(_store);
        _autosaveTimer = new DispatcherTimer { Interval = AutosaveInterval };
        _autosaveTimer.Tick += (_, _) => SaveRecoveryCopy();
        _autosaveTimer.Start();

        // Stopping the timer on unload means no recovery copy is written after the view is gone,
        // and a running simulation is ended too.
        Unloaded += (_, _) =>
        {
            _autosaveTimer.Stop();
            if (Simulating)
            {
                StopSimulation();
            }
        };
    }

    /// <summary>Fjerner genoprettelseskopien af diagrammet.</summary>
    private void ClearRecovery() => _recovery?.Clear(_diagram.Id);

    /// <summary>Skriver en genoprettelseskopi hvis der er ændringer der ikke er gemt.</summary>
    public void SaveRecoveryCopy()
    {
        // With nothing unsaved, no recovery copy is written, so a saved diagram keeps its recovery
        // data cleared.
        if (!_hasUnsavedChanges)
        {
            return;
        }

        try
        {
            _recovery?.Write(_diagram);
        }
        catch
        {
            // En kopi der ikke kan skrives, må ikke standse programmet.
        }
    }

    private void HookHistory()
    {
        // The baseline is the diagram as opened, so the first undo returns to it.
        _snapshot = _store.Serialize(_diagram);
        _snapshotTimer = new DispatcherTimer { Interval = SnapshotDelay };
        _snapshotTimer.Tick += (_, _) => CommitSnapshot();
    }

    private void ScheduleSnapshot()
    {
        // During Restore the copied changes would otherwise each queue a snapshot of the restored
        // state as a new edit. Before HookHistory runs, the timer is still null.
        if (_restoring || _snapshotTimer is null)
        {
            return;
        }

        // Stop followed by Start restarts the interval, so the commit comes SnapshotDelay after
        // the last edit, not the first.
        _snapshotTimer.Stop();
        _snapshotTimer.Start();
    }

    private void CommitSnapshot()
    {
        // Stopping here also cancels a pending tick when Undo or Redo call this directly.
        _snapshotTimer?.Stop();
        if (_restoring)
        {
            return;
        }

        string now = _store.Serialize(_diagram);
        // If the serialized state matches the last snapshot, for example after an edit was set
        // back by hand, nothing is recorded.
        if (now == _snapshot)
        {
            return;
        }

        _undoHistory.Add(_snapshot);
        // Beyond MaxHistory the oldest entry is dropped.
        if (_undoHistory.Count > MaxHistory)
        {
            _undoHistory.RemoveAt(0);
        }

        // A newly committed edit makes the redo states unreachable, so they are discarded.
        _redoHistory.Clear();
        _snapshot = now;
        UpdateHistoryButtons();
    }

    private void Undo()
    {
        // Committing first turns an edit still waiting on the timer into its own step. With
        // snapshot B and an uncommitted edit C, this pushes B and makes C the snapshot, so the
        // undo below restores B and puts C on the redo list.
        CommitSnapshot();
        if (_undoHistory.Count == 0)
        {
            StatusText.Text = "Der er ikke mere at fortryde.";
            return;
        }

        string previous = _undoHistory[^1];
        _undoHistory.RemoveAt(_undoHistory.Count - 1);
        // The current state goes onto the opposite list, so Redo can return to it.
        _redoHistory.Add(_snapshot);
        Restore(previous);
        StatusText.Text = "Fortrudt.";
    }

    private void Redo()
    {
        CommitSnapshot();
        if (_redoHistory.Count == 0)
        {
            StatusText.Text = "Der er ikke mere at gentage.";
            return;
        }

        string next = _redoHistory[^1];
        _redoHistory.RemoveAt(_redoHistory.Count - 1);
        _undoHistory.Add(_snapshot);
        Restore(next);
        StatusText.Text = "Gentaget.";
    }

    private void Restore(string json)
    {
        // Deserializing happens before _restoring is set, so a failing parse leaves the flag and
        // the diagram as they were.
        SequenceDiagram copy = _store.Deserialize(json);
        _restoring = true;
        try
        {
            // The selection is cleared before the elements it refers to are removed.
            ClearSelection();
            _diagram.Elements.Clear();
            foreach (DiagramElement element in copy.Elements)
            {
                _diagram.Elements.Add(element);
            }

            _diagram.Variables.Clear();
            foreach (PlcVariable variable in copy.Variables)
            {
                _diagram.Variables.Add(variable);
            }

            _diagram.Appearance.CopyFrom(copy.Appearance);

            _diagram.Name = copy.Name;
            _diagram.Description = copy.Description;
            _diagram.Author = copy.Author;
            _diagram.CanvasWidth = copy.CanvasWidth;
            _diagram.CanvasHeight = copy.CanvasHeight;
            _diagram.AutoLayout = copy.AutoLayout;
            _diagram.ReturnLane = copy.ReturnLane;
            _diagram.ReturnBottom = copy.ReturnBottom;
            // Restore copies each of these diagram fields from the deserialized copy into the
            // existing object.
            _diagram.ReturnTop = copy.ReturnTop;
        }
        finally
        {
            _restoring = false;
        }

        // The restored state becomes the baseline, so CommitSnapshot compares later edits against
        // it.
        _snapshot = json;
        AutoLayoutCheck.IsChecked = _diagram.AutoLayout;
        ApplyAppearance();
        Links.InvalidateVisual();
        SyncPropertyPanel();
        UpdateVariableHint();
        UpdateHistoryButtons();
        // A restored state may differ from what is on disk, so it counts as unsaved.
        _hasUnsavedChanges = true;
        UpdateSaveStatus(false);
    }

    private void UpdateHistoryButtons()
    {
        UndoButton.IsEnabled = _undoHistory.Count > 0;
        RedoButton.IsEnabled = _redoHistory.Count > 0;
    }

    private void OnUndoClick(object sender, RoutedEventArgs e) => Undo();
    private void OnRedoClick(object sender, RoutedEventArgs e) => Redo();

    private void UpdateSaveStatus(bool saved) => SaveStatus.Text = saved ? "Alt er gemt" : "Ikke gemt";

    private void UpdateStatus()
    {
        int steps = _diagram.Elements.Count(e => e.Kind == ElementKind.Step);
        // With nothing selected, a diagram of 12 elements of which 5 are steps, with 8 variables,
        // shows "12 elementer · 5 trin · 8 variabler".
        StatusText.Text = _selection.Count switch
        {
            0 => $"{_diagram.Elements.Count} elementer · {steps} trin · {_diagram.Variables.Count} variabler",
            1 => $"Markeret: {KindName(_selection[0].Kind)}",
            _ => $"{_selection.Count} elementer markeret",
        };
    }

    private static string KindName(ElementKind kind) => kind switch
    {
        ElementKind.Step => "Trin",
        ElementKind.Jump => "Spring",
        ElementKind.ActionBlock => "Aktionsblok",
        ElementKind.Transition => "Transition",
        ElementKind.Label => "Tekst",
        ElementKind.Line => "Forbindelseslinje",
        _ => kind.ToString(),
    };

    // ----------------------------------------------------------
    //  VÆRKTØJER
    // ----------------------------------------------------------

    private void OnToolChecked(object sender, RoutedEventArgs e)
    {
        // Only RadioButtons whose Tag parses as an EditorTool name switch tools.
        if (sender is not RadioButton { Tag: string tag } || !Enum.TryParse(tag, out EditorTool tool))
        {
            return;
        }

        // Et spring sættes ind ved det trin der er markeret.
        DiagramElement? selected = _selection.FirstOrDefault(element => element.Kind == ElementKind.Step);

        // With a step selected, Jump acts at once and returns to the select tool; without one,
        // Jump becomes the active tool below.
        if (tool == EditorTool.Jump && selected is not null)
        {
            SelectTool();
            InsertJump(selected);
            return;
        }

        // Ind- og udgangsaktioner hører til det trin der er markeret.
        if (tool is EditorTool.StepEntry or EditorTool.StepExit)
        {
            SelectTool();
            if (selected is null)
            {
                Notice(tool == EditorTool.StepEntry
                    ? "Markér først det trin indgangsaktionen hører til."
                    : "Markér først det trin udgangsaktionen hører til.");
                return;
            }

            EditStepAction(selected, tool == EditorTool.StepEntry);
            return;
        }

        // Er et trin markeret, vælges aktionen til det i en menu.
        if (tool == EditorTool.ActionBlock && selected is not null)
        {
            SelectTool();
            ShowActionMenu(selected);
            return;
        }

        // Every other tool becomes the placement tool, and its ghost is rebuilt to match.
        _tool = tool;
        BuildToolGhost();
    }
}
