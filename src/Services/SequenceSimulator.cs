using System;
using System.Collections.Generic;
using System.Linq;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SeqStep = SequenceByRalleLix.Models.DiagramElement;
namespace SequenceByRalleLix.Services;

/// <summary>
/// Runs a sequence diagram.
///
///   * switches - variables read by conditions and set by hand
///   * outputs - variables driven by the actions of active steps
///   * timers - run while a step drives them, advanced by the scan
///
/// A transition is enabled solely by its predecessor step being active.
///
/// Branched sequences are supported: a split of either kind (choice or
/// simultaneous), a join of either kind, jumps and return to start.
/// </summary>
public sealed class SequenceSimulator
{
    // Switches and buttons set by hand. Defaults to off.
    private readonly Dictionary<string, bool> _switches = new(StringComparer.CurrentCultureIgnoreCase);

    // Steps holding their token.
    private readonly HashSet<string> _active = new(StringComparer.Ordinal);

    // Action state kept apart from the active steps: latched by S qualifiers
    // and entry/exit assignments, pulsed by P qualifiers.
    private readonly HashSet<string> _latched = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly HashSet<string> _pulsed = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly List<PendingTransition> _pending = new();
    private readonly Dictionary<string, TimeSpan> _elapsed = new(StringComparer.CurrentCultureIgnoreCase);
    private readonly SequenceDiagram _diagram;

    public SequenceSimulator(SequenceDiagram diagram)
    {
        _diagram = diagram;
        Reset();
    }

    public IReadOnlyCollection<string> ActiveSteps => _active;
    public IReadOnlyList<PendingTransition> Pending => _pending;

    // Back to power-up: only the start step holds a token, every coil off.
    public void Reset()
    {
        _active.Clear();
        _switches.Clear();
        _pending.Clear();
        _elapsed.Clear();
        _latched.Clear();
        _pulsed.Clear();

        if (StartStep() is { } start)
        {
            _active.Add(start.Id);
            ApplyStepAction(start.Id, entry: true);
            ApplyQualifiers(start.Id);
        }
        RefreshPending();
    }

    /// <summary>
    /// What a given variable is right now.
    ///
    /// A timer is on once it is done. Anything else is on when an active
    /// step drives it or its switch has been set.
    /// </summary>
    public bool IsOn(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return false;

        var variable = FindVariable(name);
        if (variable?.Kind == VariableKind.Timer)
        {
            var timer = TimerElapsed(name);
            return timer is not null && timer.Done;
        }

        return IsDrivenByActiveStep(name) || _switches.GetValueOrDefault(name);
    }

    /// <summary>Whether an active step action holds this variable right now.</summary>
    public bool IsDrivenByActiveStep(string name)
    {
        var declared = VariableNamesInList();
        if (_latched.Contains(name) || _pulsed.Contains(name)) return true;

        foreach (var step in ActiveStepElements())
        foreach (var action in step.Items)
        {
            var parsed = StepAction.Parse(action);
            if (parsed.Qualifier != "N") continue;
            if (VariableNames.NamesIn(parsed.Name, declared).Any(found =>
                string.Equals(found, name, StringComparison.CurrentCultureIgnoreCase))) return true;
        }
        return false;
    }

    /// <summary>The switches panel: variables read by conditions but never written by a step.</summary>
    public IReadOnlyList<PlcVariable> Switches()
    {
        var declared = VariableNamesInList();
        var setBySteps = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var step in Steps())
        {
            foreach (var action in step.Items)
            foreach (var name in VariableNames.NamesIn(StepAction.NameOf(action), declared))
                setBySteps.Add(name);

            foreach (var assignmentText in new[] { step.EntryAction, step.ExitAction })
            foreach (var (target, _) in ActionAssignment.ReadAll(assignmentText))
                setBySteps.Add(target);
        }

        var usedInConditions = new HashSet<string>(StringComparer.CurrentCultureIgnoreCase);
        var expressions = Steps().SelectMany(step => new[]
        {
            step.Condition,
            step.ReturnCondition,
            step.BranchCondition,
        });
        var jumpExpressions = _diagram.Elements
            .Where(element => element.Kind == ElementKind.Jump)
            .Select(jump => jump.Condition);
        foreach (var text in expressions.Concat(jumpExpressions))
        {
            if (string.IsNullOrWhiteSpace(text)) continue;
            foreach (var name in VariableNames.NamesIn(text, declared)) usedInConditions.Add(name);
        }

        return _diagram.Variables
            .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .Where(variable => variable.Kind != VariableKind.Timer)
            .Where(variable => !setBySteps.Contains(variable.Name))
            .Where(variable => usedInConditions.Contains(variable.Name))
            .OrderBy(variable => variable.Kind)
            .ThenBy(variable => variable.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>The outputs panel: variables an active step drives right now.</summary>
    public IReadOnlyList<PlcVariable> LitOutputs() =>
        _diagram.Variables
            .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .Where(variable => variable.Kind != VariableKind.Timer)
            .Where(variable => IsDrivenByActiveStep(variable.Name))
            .OrderBy(variable => variable.Kind)
            .ThenBy(variable => variable.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public void SetSwitch(string name, bool value)
    {
        if (string.IsNullOrWhiteSpace(name)) return;
        _switches[name] = value;
        RefreshPending();
    }

    public void ToggleSwitch(string name) =>
        SetSwitch(name, !_switches.GetValueOrDefault(name));

    // ----------------------------------------------------------------
    // Timers. Driven by the scan period, not by a free-running Task.
    //
    // A timer runs while an active step drives it and resets the
    // moment no step does. It is capped at its preset.
    // ----------------------------------------------------------------

    public bool Scan(TimeSpan elapsed = default)
    {
        AdvanceTimers(elapsed);

        var fired = Candidates().Where(candidate => candidate.Ready).ToList();
        var moved = Apply(fired);
        RefreshPending();
        return moved;
    }

    private void AdvanceTimers(TimeSpan elapsed)
    {
        foreach (var variable in _diagram.Variables.Where(v => v.Kind == VariableKind.Timer))
        {
            if (string.IsNullOrWhiteSpace(variable.Name)) continue;

            if (!IsDrivenByActiveStep(variable.Name))
            {
                _elapsed.Remove(variable.Name);
                continue;
            }

            var preset = TimePreset.Parse(variable.Preset);
            var running = _elapsed.GetValueOrDefault(variable.Name) + elapsed;
            if (preset is { } limit && running > limit) running = limit;
            _elapsed[variable.Name] = running;
        }
    }

    private TimerState? TimerElapsed(string name)
    {
        var variable = FindVariable(name);
        if (variable?.Kind != VariableKind.Timer) return null;

        var running = IsDrivenByActiveStep(variable.Name);
        var elapsed = running ? _elapsed.GetValueOrDefault(variable.Name) : TimeSpan.Zero;
        return new TimerState(variable.Name, running, elapsed, TimePreset.Parse(variable.Preset));
    }

    public IReadOnlyList<TimerState> Timers() =>
        _diagram.Variables
            .Where(variable => variable.Kind == VariableKind.Timer)
            .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .Select(variable => TimerElapsed(variable.Name)!)
            .ToList();

    private PlcVariable? FindVariable(string name) =>
        _diagram.Variables.FirstOrDefault(variable =>
            string.Equals(variable.Name, name, StringComparison.CurrentCultureIgnoreCase));

    /// <summary>
    /// Fires the transition belonging to the given step by hand, whatever
    /// its condition evaluates to.
    /// </summary>
    public bool Advance(string stepId)
    {
        var candidate = Candidates().FirstOrDefault(c => c.StepId == stepId);
        if (candidate is null) return false;
        var moved = Apply(new[] { candidate });
        RefreshPending();
        return moved;
    }

    /// <summary>
    /// Consumes and produces the tokens of every firing whose inputs are
    /// all still active. Returns whether anything moved.
    /// </summary>
    private bool Apply(IReadOnlyList<Firing> firings)
    {
        var moved = false;

        // Pulses last until the next firing pass.
        _pulsed.Clear();

        foreach (var firing in firings)
        {
            if (firing.Consume.Any(id => !_active.Contains(id))) continue;

            foreach (var id in firing.Consume)
            {
                _active.Remove(id);
                // Leaving a step runs its exit action.
                ApplyStepAction(id, entry: false);
            }
            foreach (var id in firing.Activate)
            {
                _active.Add(id);
                ApplyStepAction(id, entry: true);
                ApplyQualifiers(id);
            }
            moved = true;
        }
        return moved;
    }

    /// <summary>Runs a step's entry or exit assignments, latching or clearing each variable.</summary>
    private void ApplyStepAction(string stepId, bool entry)
    {
        var step = Steps().FirstOrDefault(candidate => candidate.Id == stepId);
        if (step is null) return;

        var action = entry ? step.EntryAction : step.ExitAction;
        if (string.IsNullOrWhiteSpace(action)) return;

        foreach (var (name, value) in ActionAssignment.ReadAll(action))
        {
            var variable = _diagram.Variables.FirstOrDefault(candidate => StepNames.Same(candidate.Name, name));
            if (variable is null) continue;

            if (value) _latched.Add(variable.Name);
            else _latched.Remove(variable.Name);
        }
    }

    /// <summary>
    /// Applies a step's S, R and P qualifiers when it becomes active.
    /// </summary>
    private void ApplyQualifiers(string stepId)
    {
        var step = Steps().FirstOrDefault(candidate => candidate.Id == stepId);
        if (step is null) return;
        var declared = VariableNamesInList();

        foreach (var text in step.Items)
        {
            var action = StepAction.Parse(text);
            if (action.Qualifier == "N") continue;
            foreach (var name in VariableNames.NamesIn(action.Name, declared))
            {
                switch (action.Qualifier)
                {
                    case "S": _latched.Add(name);    break;
                    case "R": _latched.Remove(name); break;
                    case "P": _pulsed.Add(name);     break;
                }
            }
        }
    }

    private List<Firing> Candidates()
    {
        var steps = Steps().ToDictionary(step => step.Id);
        var children = new Dictionary<string, List<SeqStep>>();
        foreach (var step in steps.Values)
        foreach (var parent in step.ParentIds)
            if (steps.ContainsKey(parent))
                (children.TryGetValue(parent, out var list) ? list : children[parent] = new()).Add(step);

        foreach (var list in children.Values) list.Sort((a, b) => a.X.CompareTo(b.X));

        var start = StartStep();
        var result = new List<Firing>();

        foreach (var step in steps.Values.OrderBy(step => step.Y).ThenBy(step => step.X))
        {
            if (!_active.Contains(step.Id)) continue;

            // Return to start: the returning step hands its token back to
            // the start step.
            if (start is not null && step.Id != start.Id && step.ReturnsToStart)
                result.Add(Make(step, "Retur", step.ReturnCondition, new[] { step.Id }, new[] { start.Id }));

            // A simultaneous split: consume the token, activate every child.
            if (children.TryGetValue(step.Id, out var kids) && kids.Count > 1 &&
                step.BranchMode == BranchMode.Simultaneous)
                result.Add(Make(step, "Deling", step.BranchCondition, new[] { step.Id },
                    kids.Select(child => child.Id).ToList()));
        }

        foreach (var step in steps.Values.OrderBy(step => step.Y).ThenBy(step => step.X))
        {
            var parents = step.ParentIds.Select(id => steps.GetValueOrDefault(id))
                .OfType<SeqStep>().Where(parent => parent.Id != step.Id).ToList();
            if (parents.Count == 0) continue;
            if (parents.Count == 1 && parents[0].BranchMode == BranchMode.Simultaneous &&
                children.GetValueOrDefault(parents[0].Id)?.Count > 1) continue;

            // A join: SIMULTANEOUS waits for every incoming branch, CHOICE
            // takes whichever parents are active.
            var simultaneous = parents.Count > 1 && step.JoinMode == BranchMode.Simultaneous;
            var token = parents.Where(parent => _active.Contains(parent.Id)).ToList();
            if (token.Count == 0 || simultaneous && token.Count < parents.Count) continue;
            result.Add(Make(step, "Trin " + step.Text, step.Condition,
                token.Select(parent => parent.Id).ToList(), new[] { step.Id }));
        }

        // A jump hands the token of its active parents to the step whose
        // name matches the jump's text.
        foreach (var jump in _diagram.Elements.Where(element => element.Kind == ElementKind.Jump))
        {
            var tokens = jump.ParentIds.Where(_active.Contains).ToList();
            if (tokens.Count == 0) continue;

            var target = steps.Values.FirstOrDefault(step => StepNames.Same(step.Text, jump.Text));
            if (target is not null)
                result.Add(Make(jump, "Jump " + jump.Text, jump.Condition, tokens, new[] { target.Id }));
        }

        return result;
    }

    private Firing Make(SeqStep step, string label, string? condition,
        IReadOnlyList<string> consume, IReadOnlyList<string> activate) =>
        new(step.Id, label, condition ?? "", consume, activate,
            ConditionExpression.Evaluate(condition, VariableNamesInList(), IsOn));

    private void RefreshPending()
    {
        _pending.Clear();
        foreach (var candidate in Candidates())
            if (candidate.NeedsClick)
                _pending.Add(new PendingTransition(candidate.StepId, candidate.Label, candidate.Condition));
    }

    private IEnumerable<SeqStep> Steps() =>
        _diagram.Elements.Where(element => element.Kind == ElementKind.Step);

    private IEnumerable<SeqStep> ActiveStepElements() =>
        Steps().Where(step => _active.Contains(step.Id));

    private SeqStep? StartStep() => Steps().FirstOrDefault(step => step.IsInitial)
        ?? Steps().OrderBy(step => step.Y).FirstOrDefault();

    /// <summary>One transition's worth of work, computed once per scan.</summary>
    private sealed record Firing(string StepId, string Label, string Condition,
        IReadOnlyList<string> Consume, IReadOnlyList<string> Activate, bool? Value)
    {
        public bool Ready => Value == true;
        public bool NeedsClick => Value is null;
    }

    /// <summary>One timer's state for the timers panel.</summary>
    public sealed record TimerState(string Name, bool Running, TimeSpan Elapsed, TimeSpan? Preset)
    {
        public bool Done => Running && Preset is { } limit && Elapsed >= limit;

        public double Progress => Preset is { } limit && limit.TotalMilliseconds > 0
            ? Math.Clamp(Elapsed.TotalMilliseconds / limit.TotalMilliseconds, 0, 1)
            : 0;
    }

    private List<string> VariableNamesInList() =>
        _diagram.Variables.Select(variable => variable.Name).Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
}
