/*
 * Runs the drawn sequence as a live simulation inside the editor. OnSimulateClick builds a
 * SequenceSimulator from the current diagram, locks the drawing tools and starts a
 * DispatcherTimer. Each tick of that timer scans the simulator by ScanInterval and then calls
 * ShowSimulation, which is the one path from simulator state to the screen: it marks active steps
 * and fills the switch, timer, lit-output and pending lists. The switch and button handlers change
 * inputs through the simulator and, while paused, run a zero-length scan so the change takes
 * effect before the redraw. A null _simulator means no run is going on, and every handler tests
 * for it first; StopSimulation undoes the start and clears every element's IsActive flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views;

// ================================================================
//  SIMULERING
//
//  Tegn sekvensen, slå Simulér til, og mærket løber igennem den.
// ================================================================

public partial class EditorView
{
    // ---------- Start og stop ----------

    private void OnSimulateClick(object sender, RoutedEventArgs e)
    {
        // The same button both starts and ends the simulation, so a click while one is running
        // ends it.
        if (Simulating)
        {
            StopSimulation();
            return;
        }

        // Der er intet at køre uden trin.
        if (!_diagram.Elements.Any(element => element.Kind == ElementKind.Step))
        {
            MessageDialog.Inform(Window.GetWindow(this), "Simulering", "Der er ingen trin at køre",
                "Tegn sekvensen først — så kan du se mærket løbe igennem den.", DialogSeverity.Info);
            return;
        }

        // A new simulator is built on each start from the diagram as it stands now, so nothing
        // from an earlier run carries over.
        _simulator = new SequenceSimulator(_diagram);
        _simulationPaused = false;
        // The row collections are emptied and rebound so ShowSimulation builds them anew, and the
        // lit and pending lists are unbound because ShowSimulation compares against whatever
        // ItemsSource currently holds.
        _switchRows.Clear();
        _timerRows.Clear();
        SwitchList.ItemsSource = _switchRows;
        TimerList.ItemsSource = _timerRows;
        LitList.ItemsSource = null;
        PendingList.ItemsSource = null;

        // Tegn-værktøjerne skal ikke kunne fange musen mens der køres.
        ToolSelect.IsChecked = true;
        // The selection is emptied and the tool and edit controls are disabled for the length of
        // the run.
        SetSelection([]);
        ToolGroup.IsEnabled = false;
        EditActions.IsEnabled = false;

        SimulateButton.Content = "Afslut";
        SetSimulateIcon(running: true);
        SimulationPanel.Visibility = Visibility.Visible;

        // The clock ticks every ScanInterval and each tick scans by that same interval, so
        // simulated time follows real time while the dispatcher keeps up; a paused run keeps
        // ticking, but Tick returns early.
        _simulationClock = new DispatcherTimer { Interval = ScanInterval };
        _simulationClock.Tick += (_, _) => Tick();
        _simulationClock.Start();

        // Drawn once straight away so the panel is filled before the first tick.
        ShowSimulation();
        StatusText.Text = "Simulering kører. Klik på kontakterne i venstre side.";
    }

    private void StopSimulation()
    {
        // Dropping the clock and the simulator makes later ticks, toggles and pending release
        // timers do nothing, since each of them tests _simulator for null.
        _simulationClock?.Stop();
        _simulationClock = null;
        _simulator = null;
        _simulationPaused = false;
        PauseButton.Content = "Pause";
        Icon.SetGeometry(PauseButton, (Geometry)TryFindResource("Icon.Pause"));

        // Active marks are cleared by hand because ShowSimulation, which sets them, returns at
        // once when _simulator is null.
        foreach (DiagramElement element in _diagram.Elements)
        {
            element.IsActive = false;
        }

        ToolGroup.IsEnabled = true;
        EditActions.IsEnabled = true;
        SimulateButton.Content = "Simulér";
        SetSimulateIcon(running: false);
        SimulationPanel.Visibility = Visibility.Collapsed;
        StatusText.Text = "Simuleringen er afsluttet.";
    }

    /// <summary>Simulér-knappen skifter ikon efter om simuleringen kører.</summary>
    private void SetSimulateIcon(bool running)
    {
        string file = running ? "simuler-stop.png" : "simuler.png";
        Icon.SetSource(SimulateButton, new BitmapImage(new Uri($"pack://application:,,,/SequenceByRalleLix;component/Assets/Vaerktoej/{file}")));
    }

    private void OnSimulationStopClick(object sender, RoutedEventArgs e) => StopSimulation();

    private void OnSimulationPauseClick(object sender, RoutedEventArgs e)
    {
        if (_simulator is null)
        {
            return;
        }

        // Pause only flips a flag: the clock keeps running and Tick skips the scan, so simulated
        // time stands still while the switches still work.
        _simulationPaused = !_simulationPaused;
        PauseButton.Content = _simulationPaused ? "Fortsæt" : "Pause";
        Icon.SetGeometry(PauseButton, (Geometry)TryFindResource(_simulationPaused ? "Icon.Play" : "Icon.Pause"));
        // Redrawn so the status line switches between the pause text and the active-step summary.
        ShowSimulation();
    }

    private void OnSimulationResetClick(object sender, RoutedEventArgs e)
    {
        // With no simulator nothing is reset, and ShowSimulation also returns at once.
        _simulator?.Reset();
        ShowSimulation();
    }

    private void Tick()
    {
        if (_simulator is null || _simulationPaused)
        {
            return;
        }

        _simulator.Scan(ScanInterval);
        ShowSimulation();
    }

    /// <summary>
    /// Viser de aktive trin, kontakterne, timerne, de udgange der lyser
    /// og de transitioner der venter. Listerne bygges kun om når navnene skifter.
    /// </summary>
    private void ShowSimulation()
    {
        if (_simulator is null)
        {
            return;
        }

        IReadOnlyCollection<string> active = _simulator.ActiveSteps;
        foreach (DiagramElement element in _diagram.Elements)
        {
            // Every element gets IsActive written, not only steps, so an element that is not a
            // step never stays marked.
            element.IsActive = element.Kind == ElementKind.Step && active.Contains(element.Id);
        }

        // ---------- kontakter ----------

        IReadOnlyList<PlcVariable> switches = _simulator.Switches();
        // Rows are rebuilt only when the ordered names differ; otherwise the existing SwitchRow
        // objects are kept and only IsOn changes, so the bound toggles stay in place between
        // ticks. Example: [S1, S2] against [S1, S2] keeps both rows, while [S1, S3] rebuilds both.
        if (!SameNames(_switchRows.Select(row => row.Name), switches.Select(variable => variable.Name)))
        {
            _switchRows.Clear();
            foreach (PlcVariable variable in switches)
            {
                _switchRows.Add(new SwitchRow(variable.Name, Describe(variable)));
            }
        }

        foreach (SwitchRow row in _switchRows)
        {
            // IsOn is read back from the simulator on every call, so the row always shows the
            // simulator's state, whatever changed it.
            row.IsOn = _simulator.IsOn(row.Name);
        }

        NoSwitchesHint.Visibility = _switchRows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // ---------- timere ----------

        IReadOnlyList<SequenceSimulator.TimerState> timers = _simulator.Timers();
        // Same rule as for the switches: rows are rebuilt only when the ordered timer names
        // change.
        if (!SameNames(_timerRows.Select(row => row.Name), timers.Select(state => state.Name)))
        {
            _timerRows.Clear();
            foreach (SequenceSimulator.TimerState state in timers)
            {
                _timerRows.Add(new TimerRow(state.Name));
            }
        }

        // Zip pairs rows and states by position, which lines up because the names were just
        // confirmed to be in the same order or were rebuilt from timers.
        foreach ((TimerRow row, SequenceSimulator.TimerState state) in _timerRows.Zip(timers))
        {
            Update(row, state);
        }

        TimerPanel.Visibility = _timerRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // ---------- udgange der lyser ----------

        IReadOnlyList<PlcVariable> lit = _simulator.LitOutputs();
        // The current ItemsSource is the list built on an earlier call, and a null source counts
        // as empty, so an empty lit set right after start leaves it unbound.
        if (!SameNames((LitList.ItemsSource as IEnumerable<SwitchRow>)?.Select(row => row.Name) ?? [], lit.Select(variable => variable.Name)))
        {
            // Lit rows are built with IsOn set to true and replace the list whole.
            LitList.ItemsSource = lit.Select(variable => new SwitchRow(variable.Name, Describe(variable)) { IsOn = true }).ToList();
        }

        NoOutputsHint.Visibility = lit.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // ---------- afventer ----------

        IReadOnlyList<PendingTransition> pending = _simulator.Pending;
        // Pending entries are compared by StepId only, so the shown list is replaced only when the
        // set of waiting steps or their order changes.
        if (!SameNames((PendingList.ItemsSource as IEnumerable<PendingTransition>)?.Select(item => item.StepId) ?? [], pending.Select(item => item.StepId)))
        {
            PendingList.ItemsSource = pending.ToList();
        }

        PendingPanel.Visibility = pending.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // While paused, the status line says so instead of listing the active steps.
        SimulationState.Text = _simulationPaused ? "På pause. Kontakterne virker stadig." : ActiveStepSummary(active);
    }

    private string ActiveStepSummary(IReadOnlyCollection<string> active)
    {
        // Active steps are listed left to right by X, and a step with blank text shows as "?".
        // Example: "Fyld" at X 40 and "Start" at X 10 give "Aktive trin: Start, Fyld".
        List<string> steps = _diagram.Elements
            .Where(element => element.Kind == ElementKind.Step && active.Contains(element.Id))
            .OrderBy(element => element.X)
            .Select(element => string.IsNullOrWhiteSpace(element.Text) ? "?" : element.Text)
            .ToList();

        // Zero active steps means the sequence has stopped, so the text points to Nulstil.
        return steps.Count switch
        {
            0 => "Ingen trin er aktive. Tryk Nulstil for at begynde forfra.",
            1 => "Aktivt trin: " + steps[0],
            _ => "Aktive trin: " + string.Join(", ", steps),
        };
    }

    /// <summary>
    /// Order counts, so the same names in another order cause a rebuild; case is ignored under the
    /// current culture.
    /// </summary>
    private static bool SameNames(IEnumerable<string> left, IEnumerable<string> right) =>
        left.SequenceEqual(right, StringComparer.CurrentCultureIgnoreCase);

    /// <summary>
    /// Viser en timers forløb: den forløbne tid af den forvalgte tid, eller
    /// "klar" når den ikke kører. Uden forvalgt tid står der en advarsel.
    /// </summary>
    private static void Update(TimerRow row, SequenceSimulator.TimerState state)
    {
        // Without a preset the timer never completes, so the row shows a warning and an empty bar
        // instead of a reading.
        if (state.Preset is not { } preset)
        {
            row.Reading = "ingen tid sat";
            row.BarWidth = 0;
            row.Note = "Skriv en forvalgt tid på timeren — ellers går sekvensen aldrig videre her.";
            return;
        }

        row.Reading = state.Running
            ? $"{TimePreset.Describe(state.Elapsed)} af {TimePreset.Describe(preset)}"
            : $"klar · {TimePreset.Describe(preset)}";
        // Progress scales the full bar width; for example, a Progress of 0.25 fills a quarter of
        // TimerBarWidth.
        row.BarWidth = TimerBarWidth * state.Progress;
        // The note is emptied so the warning goes away once a preset exists, and HasNote follows
        // it.
        row.Note = "";
    }

    /// <summary>Adresse og art for en variabel, eller kun arten når der ingen adresse er.</summary>
    private static string Describe(PlcVariable variable) =>
        string.IsNullOrWhiteSpace(variable.Address)
            ? variable.KindLabel
            : $"{variable.Address}  ·  {variable.KindLabel}";

    /// <summary>Vender en kontakt i simulatoren.</summary>
    private void OnSwitchToggled(object sender, RoutedEventArgs e)
    {
        // The toggle carries the switch name in its Tag; any other sender is ignored.
        if (_simulator is not null && sender is ToggleButton { Tag: string name })
        {
            _simulator.ToggleSwitch(name);
            if (_simulationPaused)
            {
                // Under pause scannes der én gang, så kontakten får virkning.
                _simulator.Scan(TimeSpan.Zero);
            }

            ShowSimulation();
        }
    }

    /// <summary>
    /// Et kort tryk på en knap. Er den allerede tændt, slukkes den;
    /// ellers tændes den og slippes igen efter én scanning.
    /// </summary>
    private void OnSwitchPulse(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_simulator is null || sender is not FrameworkElement { Tag: string name })
        {
            return;
        }

        // Marked handled so the press is not routed further.
        e.Handled = true;
        // Pressing a switch that is already on turns it off and starts no release timer.
        if (_simulator.IsOn(name))
        {
            _simulator.SetSwitch(name, false);
            if (_simulationPaused)
            {
                _simulator.Scan(TimeSpan.Zero);
            }

            ShowSimulation();
            return;
        }

        _simulator.SetSwitch(name, true);
        if (_simulationPaused)
        {
            _simulator.Scan(TimeSpan.Zero);
        }

        ShowSimulation();

        // Knappen slippes igen efter én scanning, gennem simulatoren.
        DispatcherTimer release = new() { Interval = ScanInterval };
        // Each press gets its own one-shot timer that stops itself on its first tick. It releases
        // the switch only if a simulator still exists and the switch is still on, so a switch
        // already turned off by hand is left alone; while paused it scans once so the release
        // takes effect.
        release.Tick += (_, _) =>
        {
            release.Stop();
            if (_simulator is null || !_simulator.IsOn(name))
            {
                return;
            }

            _simulator.SetSwitch(name, false);
            if (_simulationPaused)
            {
                _simulator.Scan(TimeSpan.Zero);
            }

            ShowSimulation();
        };
        release.Start();
    }

    /// <summary>Lader simulatoren gå videre fra et trin hvis transition venter.</summary>
    private void OnAdvancePendingClick(object sender, RoutedEventArgs e)
    {
        if (_simulator is not null && sender is Button { Tag: string stepId })
        {
            // The simulator is asked to advance only that step, and the redraw then updates the
            // pending list.
            _simulator.Advance(stepId);
            ShowSimulation();
        }
    }
}
