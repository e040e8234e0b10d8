using System.Text;
using System.Xml.Linq;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Views;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Writes a Sequence diagram out as PLC code.
///
/// CONVENTION:
///   * one BOOL marker per step         "Trin_Fyld"
///   * step N is active when marker N is TRUE (several may be at once)
///   * outputs take the OR of the steps that drive them
///   * an entry action is written with the transition into the step
///   * an exit action is written with the transition out of it
///
/// Timers are TON instances: the instance is called every scan, and IN and PT are
/// set from the steps that drive it.
/// </summary>
public static class CodeGenerator
{
    private const string PlcOpenNamespace = "http://www.plcopen.org/xml/tc6_0200";

    public static GeneratedCode Generate(SequenceDiagram diagram, CodeDialect dialect)
    {
        if (dialect == CodeDialect.PlcOpenXml)
            return GeneratePlcOpen(diagram);

        var notes = new List<string>();

        var steps = diagram.Elements
            .Where(element => element.Kind == ElementKind.Step)
            .ToList();

        if (steps.Count == 0)
            return new GeneratedCode("// Diagrammet indeholder ingen trin.", notes);

        var names = new Names(diagram, steps, notes);
        var code = new StringBuilder();
        bool scl = dialect == CodeDialect.SiemensScl;

        var timers = CollectTimers(diagram, steps, notes);
        var helpers = ActionHelpers.Build(diagram, steps, names);

        WriteHeader(code, diagram, dialect, names);
        WriteDeclarations(code, diagram, steps, names, scl, helpers);

        // Interface and body are delivered in one text. In CODESYS the first part goes into the
        // declaration and the second into the body — the comment shows where the line is drawn.
        if (!scl)
        {
            code.AppendLine("//---------------------------------------------------------------");
            code.AppendLine("//  Herover: deklarationer.  Herunder: koden.");
            code.AppendLine("//  I CODESYS indsættes de to dele i hver sit felt.");
            code.AppendLine("//---------------------------------------------------------------");
            code.AppendLine();
        }

        WriteTimers(code, timers, names, scl, notes);
        WriteInitialisation(code, steps, names, scl, notes);
        WriteTransitions(code, diagram, steps, names, scl, notes, new Translator(diagram, names, scl));
        WriteOutputs(code, diagram, steps, names, scl, notes, helpers);
        WriteEdgeMemory(code, steps, names, scl, helpers);

        if (scl) code.AppendLine("END_FUNCTION_BLOCK");

        return new GeneratedCode(code.ToString(), notes)
        {
            FileExtension = scl ? ".scl" : ".st"
        };
    }

    private static void WriteHeader(StringBuilder code, SequenceDiagram diagram,
        CodeDialect dialect, Names names)
    {
        string language = dialect == CodeDialect.SiemensScl
            ? "Siemens SCL (TIA Portal)"
            : "Structured Text (IEC 61131-3 / CODESYS)";

        code.AppendLine("//======================================================================");
        code.AppendLine($"//  {diagram.Name}");
        if (!string.IsNullOrWhiteSpace(diagram.Description))
            code.AppendLine($"//  {diagram.Description}");
        code.AppendLine("//");
        code.AppendLine($"//  Genereret af Sequence by RalleLix — {DateTime.Now:d. MMMM yyyy HH:mm}");
        code.AppendLine($"//  Målsprog: {language}");
        if (!string.IsNullOrWhiteSpace(diagram.Author))
            code.AppendLine($"//  Udarbejdet af: {diagram.Author}");

        code.AppendLine("//");
        code.AppendLine("//  Koden er en oversættelse af sekvensdiagrammet. Gennemgå den, og");
        code.AppendLine("//  afprøv altid på anlægget under sikre forhold.");

        if (names.Renamed.Count > 0)
        {
            code.AppendLine("//");
            code.AppendLine("//  Følgende navne er skrevet om, så de kan bruges som variabelnavne:");
            foreach (var (from, to) in names.Renamed)
                code.AppendLine($"//      {from}  ->  {to}");
        }

        code.AppendLine("//======================================================================");
        code.AppendLine();

        code.AppendLine(dialect == CodeDialect.SiemensScl
            ? $"FUNCTION_BLOCK \"{names.BlockName}\""
            : $"FUNCTION_BLOCK POU");
        code.AppendLine();
    }

    private static void WriteDeclarations(StringBuilder code, SequenceDiagram diagram,
        List<DiagramElement> steps, Names names, bool scl, ActionHelpers helpers)
    {
        void Block(string keyword, IEnumerable<PlcVariable> variables, string heading)
        {
            var declared = variables.ToList();
            if (declared.Count == 0) return;

            code.AppendLine(keyword);
            code.AppendLine($"    // {heading}");
            foreach (var variable in declared)
            {
                string type = string.IsNullOrWhiteSpace(variable.DataType)
                    ? "BOOL"
                    : variable.DataType.Trim();

                string line = $"    {names.Of(variable),-24} : {type};";
                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(variable.Address)) details.Add(variable.Address);
                if (!string.IsNullOrWhiteSpace(variable.Comment)) details.Add(variable.Comment);
                if (details.Count > 0) line += "   // " + string.Join(" · ", details);

                code.AppendLine(line);
            }
            code.AppendLine("END_VAR");
            code.AppendLine();
        }

        Block("VAR_INPUT", diagram.Variables.Where(v => v.Kind == VariableKind.Input),  "Indgange");
        Block("VAR_OUTPUT", diagram.Variables.Where(v => v.Kind == VariableKind.Output), "Udgange");

        var visible = diagram.Variables
            .Where(v => v.Kind is VariableKind.Timer or VariableKind.Marker or VariableKind.Analog or VariableKind.Constant)
            .ToList();

        code.AppendLine("VAR");

        if (visible.Count > 0)
        {
            code.AppendLine("    // Timere, mærker og øvrige");
            foreach (var variable in visible)
            {
                string type = string.IsNullOrWhiteSpace(variable.DataType)
                    ? (variable.Kind == VariableKind.Timer ? "TON" : "BOOL")
                    : variable.DataType.Trim();

                string line = $"    {names.Of(variable),-24} : {type};";
                var details = new List<string>();
                if (!string.IsNullOrWhiteSpace(variable.Preset)) details.Add("forvalgt " + variable.Preset);
                if (!string.IsNullOrWhiteSpace(variable.Comment)) details.Add(variable.Comment);
                if (details.Count > 0) line += "   // " + string.Join(" · ", details);
                code.AppendLine(line);
            }
            code.AppendLine();
        }

        code.AppendLine("    // Trinhukommelse — ét mærke pr. trin, så flere trin kan være aktive samtidig");
        foreach (var step in steps)
            code.AppendLine($"    {names.Of(step),-24} : BOOL;");

        if (helpers.Latch.Count > 0)
        {
            code.AppendLine();
            code.AppendLine("    // Låse til S og R. Udgangen tændes af låsen, så et N ikke skriver hen over den");
            foreach (var (variable, temp) in helpers.Latch.OrderBy(pair => pair.Value, StringComparer.Ordinal))
                code.AppendLine($"    {temp,-24} : BOOL;   // {names.Of(variable)}");
        }

        if (helpers.Edge.Count > 0)
        {
            code.AppendLine();
            code.AppendLine("    // Forrige gennemløb — en puls varer netop én cyklus");
            foreach (var temp in helpers.Edge.Values.OrderBy(value => value, StringComparer.Ordinal))
                code.AppendLine($"    {temp,-24} : BOOL;");
        }

        code.AppendLine();
        code.AppendLine($"    {names.Started,-24} : BOOL;   // sat efter første gennemløb");
        code.AppendLine("END_VAR");
        code.AppendLine();
    }

    private static List<TimerUse> CollectTimers(SequenceDiagram diagram,
        List<DiagramElement> steps, List<string> notes)
    {
        var result = new List<TimerUse>();

        foreach (var timer in diagram.Variables.Where(v => v.Kind == VariableKind.Timer))
        {
            if (string.IsNullOrWhiteSpace(timer.Name)) continue;

            var drivers = steps.Where(step => step.Items.Any(line =>
                VariableNames.Contains(StepAction.NameOf(line), timer.Name))).ToList();

            result.Add(new TimerUse(timer, drivers));

            if (drivers.Count == 0)
            {
                bool used = steps.Any(step => VariableNames.Contains(step.Condition, timer.Name)
                                              || VariableNames.Contains(step.ReturnCondition, timer.Name)
                                              || VariableNames.Contains(step.BranchCondition, timer.Name))
                            || diagram.Elements.Any(element => element.Kind == ElementKind.Jump
                                              && VariableNames.Contains(element.Condition, timer.Name));

                if (used)
                    notes.Add($"Timeren “{timer.Name}” bruges i en betingelse, men intet trin starter den. " +
                              "Skriv timeren som udgang på det trin der skal holde den i gang.");
            }
        }

        return result;
    }

    private static void WriteTimers(StringBuilder code, List<TimerUse> timers,
        Names names, bool scl, List<string> notes)
    {
        var active = timers.Where(use => use.DrivenBy.Count > 0).ToList();
        if (active.Count == 0) return;

        Region(code, scl, "Timere", () =>
        {
            foreach (var use in active)
            {
                string instance = names.Ref(names.Of(use.Timer), scl);
                string enable = string.Join(" OR ", use.DrivenBy.Select(step => names.Ref(names.Of(step), scl)));

                code.AppendLine($"{instance}();");
                code.AppendLine($"{instance}.IN := {enable};");
                code.AppendLine($"{instance}.PT := {Preset(use.Timer, notes)};");
                code.AppendLine();
            }
        });
    }

    /// <summary>
    /// The preset of a timer as a TIME literal. A missing preset is written as T#0s and noted.
    /// </summary>
    private static string Preset(PlcVariable timer, List<string> notes)
    {
        string raw = (timer.Preset ?? "").Trim();
        if (raw.Length == 0)
        {
            notes.Add($"Timeren “{timer.Name}” har ingen forvalgt tid. Koden bruger T#0s — skriv tiden på variablen og generér igen.");
            return "T#0s";
        }

        return raw.StartsWith("T#", StringComparison.OrdinalIgnoreCase) ? raw : "T#" + raw;
    }

    private static void WriteInitialisation(StringBuilder code, List<DiagramElement> steps,
        Names names, bool scl, List<string> notes)
    {
        var initial = steps.FirstOrDefault(step => step.IsInitial);
        if (initial is null)
        {
            notes.Add("Diagrammet har intet initialtrin, så sekvensen starter ikke af sig selv. Markér starttrinnet og generér igen.");
            return;
        }

        Region(code, scl, "Opstart", () =>
        {
            code.AppendLine($"IF NOT {names.Ref(names.Started, scl)} THEN");
            code.AppendLine($"    {names.Ref(names.Started, scl)} := TRUE;");
            code.AppendLine($"    {names.Ref(names.Of(initial), scl)} := TRUE;");
            code.AppendLine("END_IF;");
        });
    }

    private static void WriteTransitions(StringBuilder code, SequenceDiagram diagram,
        List<DiagramElement> steps, Names names, bool scl, List<string> notes,
        Translator translator)
    {
        var byId = steps.ToDictionary(step => step.Id);
        var childrenOf = steps.SelectMany(step => step.ParentIds.Where(byId.ContainsKey)
                .Select(id => (Parent: id, Child: step)))
            .GroupBy(pair => pair.Parent)
            .ToDictionary(group => group.Key, group => group.Select(pair => pair.Child).ToList());

        var initial = steps.FirstOrDefault(step => step.IsInitial);
        var handled = new HashSet<string>();

        Region(code, scl, "Overgange", () =>
        {
            // Outgoing edges. One outgoing edge is a simple transition; two or
            // more are a divergence after this step's own branch mode.
            foreach (var step in steps)
            {
                if (!childrenOf.TryGetValue(step.Id, out var children) || children.Count == 0) continue;

                string owner = names.Ref(names.Of(step), scl);

                // -- Samtidig deling: all branches start together on a single BranchCondition.
                if (children.Count > 1 && step.BranchMode == BranchMode.Simultaneous)
                {
                    code.AppendLine($"// Trin {step.Text}: samtidig deling — alle grene starter på én gang");
                    code.AppendLine($"IF {owner} AND ({Condition(step.BranchCondition, step, "delingen", notes, translator)}) THEN");
                    Deactivate(code, "    ", step, names, scl);
                    foreach (var child in children)
                        Activate(code, "    ", child, names, scl);
                    code.AppendLine("END_IF;");
                    code.AppendLine();

                    foreach (var child in children) handled.Add(child.Id);
                    continue;
                }

                // -- Alternative transitions. IF/ELSIF, so no two branches can fire at once.
                if (children.Count > 1)
                {
                    code.AppendLine($"// Trin {step.Text}: eller-deling — netop én gren fortsætter");
                    code.AppendLine($"IF {owner} THEN");

                    for (int i = 0; i < children.Count; i++)
                    {
                        var child = children[i];
                        string keyword = i == 0 ? "IF" : "ELSIF";
                        string condition = Condition(child.Condition, child, "overgangen", notes, translator);

                        code.AppendLine($"    {keyword} ({condition}) THEN");
                        Deactivate(code, "        ", step, names, scl);
                        Activate(code, "        ", child, names, scl);
                        // A child that other steps lead into as well is written with their edges as a join.
                        if (child.ParentIds.Count(byId.ContainsKey) == 1) handled.Add(child.Id);
                    }

                    code.AppendLine("    END_IF;");
                    code.AppendLine("END_IF;");
                    code.AppendLine();
                    continue;
                }

                // -- One outgoing edge.
                var target = children[0];
                if (handled.Contains(target.Id)) continue;

                // Several incoming edges make this a join step. It needs one combined
                // IF rather than one IF per edge; otherwise two branches would deactivate it twice.
                var targetParents = target.ParentIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
                if (targetParents.Count > 1)
                {
                    if (!handled.Add(target.Id)) continue;

                    WriteJoin(code, target, targetParents, names, scl, notes, translator);
                    continue;
                }

                handled.Add(target.Id);

                code.AppendLine($"// Trin {step.Text} → trin {target.Text}");
                code.AppendLine($"IF {owner} AND ({Condition(target.Condition, target, "overgangen", notes, translator)}) THEN");
                Deactivate(code, "    ", step, names, scl);
                Activate(code, "    ", target, names, scl);
                code.AppendLine("END_IF;");
                code.AppendLine();
                // The entry and exit actions are written by the Activate / Deactivate calls above.
            }

            // Steps with two or more incoming edges that are not written yet.
            foreach (var step in steps)
            {
                if (handled.Contains(step.Id)) continue;

                var parents = step.ParentIds
                    .Where(byId.ContainsKey)
                    .Select(id => byId[id])
                    .ToList();
                if (parents.Count < 2) continue;

                handled.Add(step.Id);
                WriteJoin(code, step, parents, names, scl, notes, translator);
            }
        });

        // Returns to the start and jumps.
        var returns = steps.Where(step => step.ReturnsToStart).ToList();
        var jumps = diagram.Elements.Where(element => element.Kind == ElementKind.Jump).ToList();

        if (initial is not null && (returns.Count > 0 || jumps.Count > 0))
        {
            Region(code, scl, "Tilbage til start og spring", () =>
            {
                // Each step that returns to the start does so on its own condition.
                foreach (var step in returns)
                {
                    if (ReferenceEquals(step, initial)) continue;

                    string owner = names.Ref(names.Of(step), scl);

                    code.AppendLine($"// Trin {step.Text}: grenen er færdig, sekvensen starter forfra");
                    code.AppendLine($"IF {owner} AND ({Condition(step.ReturnCondition, step, "returstregen", notes, translator)}) THEN");
                    Deactivate(code, "    ", step, names, scl);
                    Activate(code, "    ", initial, names, scl);
                    code.AppendLine("END_IF;");
                    code.AppendLine();
                }

                // A jump hangs under one or more steps and names the step it goes to.
                foreach (var jump in jumps)
                {
                    var target = steps.FirstOrDefault(step => StepNames.Same(step.Text, jump.Text));
                    var sources = jump.ParentIds
                        .Select(id => steps.FirstOrDefault(step => step.Id == id))
                        .OfType<DiagramElement>()
                        .ToList();

                    if (target is null || sources.Count == 0)
                    {
                        notes.Add(target is null
                            ? $"Springet peger på trin {jump.Text}, som ikke findes. Det er ikke skrevet med."
                            : $"Springet til trin {jump.Text} hænger ikke under et trin. Det er ikke skrevet med.");
                        continue;
                    }

                    foreach (var source in sources)
                    {
                        string sourceName = names.Ref(names.Of(source), scl);

                        code.AppendLine($"// Trin {source.Text}: spring til trin {target.Text}");
                        code.AppendLine($"IF {sourceName} AND ({Condition(jump.Condition, source, "springet", notes, translator)}) THEN");
                        Deactivate(code, "    ", source, names, scl);
                        Activate(code, "    ", target, names, scl);
                        code.AppendLine("END_IF;");
                        code.AppendLine();
                    }
                }
            });
        }
    }

    /// <summary>Turns a step on and runs its entry action.</summary>
    private static void Activate(StringBuilder code, string indent, DiagramElement step,
        Names names, bool scl)
    {
        code.AppendLine($"{indent}{names.Ref(names.Of(step), scl)} := TRUE;");
        WriteAction(code, indent, step.EntryAction, "indgangsaktion", names, scl);
    }

    /// <summary>Turns a step off and runs its exit action.</summary>
    private static void Deactivate(StringBuilder code, string indent, DiagramElement step,
        Names names, bool scl)
    {
        code.AppendLine($"{indent}{names.Ref(names.Of(step), scl)} := FALSE;");
        WriteAction(code, indent, step.ExitAction, "udgangsaktion", names, scl);
    }

    private static void WriteAction(StringBuilder code, string indent, string action,
        string what, Names names, bool scl)
    {
        if (string.IsNullOrWhiteSpace(action)) return;

        code.AppendLine($"{indent}// {what}");
        foreach (string line in ActionLines(action, names, scl))
            code.AppendLine($"{indent}{line}");
    }

    /// <summary>Turns assignment lines in an action into ST. Everything else is kept as it is.</summary>
    private static IEnumerable<string> ActionLines(string action, Names names, bool scl)
    {
        foreach (var raw in (action ?? "").Split('\n'))
        {
            string line = raw.Trim();
            if (line.Length == 0) continue;

            var assignment = ActionAssignment.Read(line);
            if (assignment is { } set)
            {
                string? name = names.ByName(set.Variable);
                if (name is not null)
                {
                    yield return names.Ref(name, scl) + " := " + (set.Value ? "TRUE" : "FALSE") + ";";
                    continue;
                }
                // otherwise kept as written, so the program can be corrected by hand
            }

            yield return line.EndsWith(';') || line.StartsWith("//") || line.EndsWith("THEN") || line.EndsWith("END_IF;")
                ? line
                : line + ";";
        }
    }

    private static void WriteJoin(StringBuilder code, DiagramElement step,
        List<DiagramElement> parents, Names names, bool scl, List<string> notes,
        Translator translator)
    {
        string extra = Condition(step.Condition, step, "samlingen", notes, translator);

        if (step.JoinMode == BranchMode.Simultaneous)
        {
            string all = string.Join(" AND ", parents.Select(parent => names.Ref(names.Of(parent), scl)));

            code.AppendLine($"// Trin {step.Text}: samtidig samling — alle grene skal være færdige");
            code.AppendLine($"IF {all} AND ({extra}) THEN");
            foreach (var parent in parents)
                Deactivate(code, "    ", parent, names, scl);
            Activate(code, "    ", step, names, scl);
            code.AppendLine("END_IF;");
        }
        else
        {
            code.AppendLine($"// Trin {step.Text}: eller-samling — den gren der når frem først");
            foreach (var parent in parents)
            {
                string parentName = names.Ref(names.Of(parent), scl);

                code.AppendLine($"IF {parentName} AND ({extra}) THEN");
                Deactivate(code, "    ", parent, names, scl);
                Activate(code, "    ", step, names, scl);
                code.AppendLine("END_IF;");
            }
        }
        code.AppendLine();
    }

    private static void WriteOutput(StringBuilder code, PlcVariable variable,
        List<(DiagramElement Step, string Qualifier)> owners, Names names, bool scl, ActionHelpers helpers)
    {
        string name = names.Ref(names.Of(variable), scl);
        string comment = string.IsNullOrWhiteSpace(variable.Comment) ? "" : "   // " + variable.Comment;

        var parts = new List<string>();

        // S/R latch. The sets are written first, so a reset still wins over a set.
        if (helpers.Latch.TryGetValue(variable, out var temp))
        {
            string latch = names.Ref(temp, scl);

            foreach (var owner in owners.Where(o => o.Qualifier == "S").DistinctBy(o => o.Step.Id))
                code.AppendLine($"IF {names.Ref(names.Of(owner.Step), scl)} THEN {latch} := TRUE; END_IF;" +
                                $"   // S på trin {owner.Step.Text}");
            foreach (var owner in owners.Where(o => o.Qualifier == "R").DistinctBy(o => o.Step.Id))
                code.AppendLine($"IF {names.Ref(names.Of(owner.Step), scl)} THEN {latch} := FALSE; END_IF;" +
                                $"   // R på trin {owner.Step.Text}");

            parts.Add(latch);
        }

        // N is on for as long as the step is active. P is on for one scan.
        var normal = owners.Where(o => o.Qualifier == "N").Select(o => o.Step)
            .DistinctBy(s => s.Id)
            .ToList();

        parts.AddRange(normal.Select(step => names.Ref(names.Of(step), scl)));

        var pulses = owners.Where(o => o.Qualifier == "P").Select(o => o.Step)
            .DistinctBy(s => s.Id)
            .ToList();

        foreach (var step in pulses)
        {
            if (!helpers.Edge.TryGetValue(step.Id, out var previous)) continue;

            string owner = names.Ref(names.Of(step), scl);
            parts.Add($"({owner} AND NOT {names.Ref(previous, scl)})");
        }

        code.AppendLine(parts.Count == 0 ? $"{name} := FALSE;{comment}"
                                         : $"{name} := {string.Join(" OR ", parts)};{comment}");
    }

    /// <summary>
    /// The edge memory, updated at the end. Last on purpose: a rising edge has to be
    /// read before it has been stored.
    /// </summary>
    private static void WriteEdgeMemory(StringBuilder code, List<DiagramElement> steps,
        Names names, bool scl, ActionHelpers helpers)
    {
        if (helpers.Edge.Count == 0) return;

        Region(code, scl, "Flankehukommelse", () =>
        {
            code.AppendLine("// Står sidst med vilje: en puls skal kunne nå at blive læst først.");
            foreach (var step in steps)
            {
                if (!helpers.Edge.TryGetValue(step.Id, out var previous)) continue;
                code.AppendLine($"{names.Ref(previous, scl)} := {names.Ref(names.Of(step), scl)};");
            }
        });
    }

    private static void WriteOutputs(StringBuilder code, SequenceDiagram diagram,
        List<DiagramElement> steps, Names names, bool scl, List<string> notes,
        ActionHelpers helpers)
    {
        // Output -> the steps that drive it, with their qualifiers.
        var byOutput = new Dictionary<PlcVariable, List<(DiagramElement Step, string Qualifier)>>();
        var unknown = new List<(DiagramElement Step, string Line)>();

        foreach (var step in steps)
        {
            foreach (string line in step.Items.Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                var action = StepAction.Parse(line);
                var variable = diagram.Variables.FirstOrDefault(candidate =>
                    !string.IsNullOrWhiteSpace(candidate.Name) &&
                    VariableNames.Contains(action.Name, candidate.Name));

                if (variable is null)
                {
                    unknown.Add((step, line));
                    continue;
                }

                // Timers are driven in their own region.
                if (variable.Kind == VariableKind.Timer) continue;

                if (!byOutput.TryGetValue(variable, out var owners))
                    owners = byOutput[variable] = new List<(DiagramElement, string)>();

                owners.Add((step, action.Qualifier));
            }
        }

        if (byOutput.Count == 0 && unknown.Count == 0) return;

        Region(code, scl, "Udgange", () =>
        {
            foreach (var (variable, owners) in byOutput.OrderBy(pair => pair.Key.Name, StringComparer.CurrentCulture))
                WriteOutput(code, variable, owners, names, scl, helpers);

            if (unknown.Count > 0)
            {
                code.AppendLine();
                code.AppendLine("// Disse linjer står på trin, men findes ikke i variabellisten.");
                code.AppendLine("// Opret dem som variabler, og generér koden igen.");
                foreach (var (step, line) in unknown)
                {
                    code.AppendLine($"//     Trin {step.Text}: {line}");
                    notes.Add($"Trin {step.Text}: “{line}” findes ikke i variabellisten og er udeladt af koden.");
                }
            }
        });
    }

    /// <summary>
    /// A guard as a PLC expression.
    ///
    /// The text is read as an expression, with the variable names pointing at the
    /// program's own identifiers. A guard that cannot be read as an expression is
    /// written as it is and noted — a quiet mistake would be far worse to find.
    /// </summary>
    private static string Condition(string? condition, DiagramElement step,
        string what, List<string> notes, Translator translator)
    {
        if (!string.IsNullOrWhiteSpace(condition))
        {
            string trimmed = condition.Trim();
            string? structured = ConditionExpression.ToStructuredText(
                trimmed, translator.Names, name => translator.Apply(name));
            if (structured is not null) return structured;

            notes.Add($"Trin {step.Text}: {what} «{trimmed}» kunne ikke læses som et udtryk. " +
                      "Den er skrevet ud som den står og skal rettes i hånden.");
            return translator.Apply(trimmed);
        }

        notes.Add($"Trin {step.Text}: {what} mangler en betingelse. " +
                  "Koden bruger FALSE, så sekvensen ikke går videre ved et uheld.");
        return "FALSE (* betingelse mangler *)";
    }

    private static void Region(StringBuilder code, bool scl, string title, Action body)
    {
        if (scl) code.AppendLine($"REGION {title}");
        else     code.AppendLine($"// ---- {title} ----");
        code.AppendLine();

        body();

        if (scl)
        {
            code.AppendLine("END_REGION");
            code.AppendLine();
        }
    }

    /// <summary>
    /// Reduces a name to something a PLC's variable table completely accepts: letters, digits
    /// and underscores, starting with a letter.
    /// </summary>
    internal static string PlcIdentifier(string raw, string fallback,
        bool allowLeadingDigit = false)
    {
        if (string.IsNullOrWhiteSpace(raw)) return fallback;

        var sb = new StringBuilder();
        foreach (char ch in raw.Trim())
        {
            switch (ch)
            {
                case 'æ':
                case 'Æ':
                    sb.Append(ch == 'Æ' ? "AE" : "ae");
                    continue;
                case 'ø':
                case 'Ø':
                    sb.Append(ch == 'Ø' ? "OE" : "oe");
                    continue;
                case 'å':
                case 'Å':
                    sb.Append(ch == 'Å' ? "AA" : "aa");
                    continue;
            }

            sb.Append(ch == '_' || (ch < 128 && char.IsLetterOrDigit(ch)) ? ch : '_');
        }

        string result = sb.ToString();
        while (result.Contains("__")) result = result.Replace("__", "_");
        result = result.Trim('_');

        if (result.Length == 0) return fallback;

        return allowLeadingDigit || !char.IsDigit(result[0]) ? result : "V_" + result;
    }

    /// <summary>
    /// The diagram as a PLCopen XML project with an SFC body: steps, transitions,
    /// branches, jumps and the actions on the steps.
    /// </summary>
    private static GeneratedCode GeneratePlcOpen(SequenceDiagram diagram)
    {
        var notes = new List<string>();

        var steps = diagram.Elements
            .Where(element => element.Kind == ElementKind.Step)
            .ToList();

        if (steps.Count == 0)
            return new GeneratedCode("<!-- Diagrammet indeholder ingen trin. -->", notes);

        var names = new Names(diagram, steps, notes);
        var translator = new Translator(diagram, names, scl: false);

        var sfc = new SfcBuilder(diagram, steps, names, translator, notes);

        // The body is built first; building it also collects the action objects.
        var body = sfc.Build();

        foreach (var (from, to) in names.Renamed)
            notes.Add($"“{from}” hedder {to} i eksporten — et navn skal kunne " +
                      "bruges som variabelnavn i et PLC-værktøj.");

        notes.Add("Første import bør åbnes og ses efter: CODESYS er nøjeregnende med " +
                  "PLCopen-filer, og timere i SFC skal ofte stilles til rette i hånden.");

        var document = new XDocument(new XDeclaration("1.0", "utf-8", null),
            Project(diagram, names, body, sfc.ActionObjects));

        return new GeneratedCode(document.ToString(), notes)
        {
            FileExtension = ".xml"
        };
    }

    private static XElement Project(SequenceDiagram diagram, Names names, XElement body,
        IReadOnlyList<XElement> actions)
    {
        XNamespace ns = PlcOpenNamespace;

        string created = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

        return new XElement(ns + "project",
            new XAttribute(XNamespace.Xmlns + "xsi", "http://www.w3.org/2001/XMLSchema-instance"),

            new XElement(ns + "fileHeader",
                new XAttribute("companyName", "RalleLix"),
                new XAttribute("companyURL", "https://sequence.example"),
                new XAttribute("productName", "Sequence by RalleLix"),
                new XAttribute("productVersion", StartView.AppVersion),
                new XAttribute("productRelease", "release"),
                new XAttribute("creationDateTime", created),
                new XAttribute("contentDescription", Description(diagram))),

            new XElement(ns + "contentHeader",
                new XAttribute("name", diagram.Name),
                new XAttribute("modificationDateTime", created),
                Optional("author", diagram.Author),
                new XAttribute("language", "da"),
                string.IsNullOrWhiteSpace(diagram.Description)
                    ? null
                    : new XElement(ns + "Comment", diagram.Description.Trim()),
                new XElement(ns + "coordinateInfo",
                    Scaling(ns, "fbd"), Scaling(ns, "ld"), Scaling(ns, "sfc"))),

            new XElement(ns + "types",
                new XElement(ns + "dataTypes"),
                new XElement(ns + "pous",
                    new XElement(ns + "pou",
                        new XAttribute("name", names.BlockName),
                        new XAttribute("pouType", "program"),
                        new XElement(ns + "interface",
                            new XElement(ns + "localVars", Declarations(ns, diagram, names))),
                        actions.Count > 0
                            ? new XElement(ns + "actions", actions)
                            : null,
                        new XElement(ns + "body", body)))),

            new XElement(ns + "instances", new XElement(ns + "configurations")));
    }

    private static XAttribute? Optional(string name, string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : new XAttribute(name, value.Trim());

    private static string Description(SequenceDiagram diagram)
    {
        int steps = diagram.Elements.Count(element => element.Kind == ElementKind.Step);
        string count = $"Sekvensdiagram med {steps} trin og {diagram.Variables.Count} variabler";

        return string.IsNullOrWhiteSpace(diagram.Description)
            ? count + "."
            : count + " — " + diagram.Description.Trim();
    }

    private static XElement Scaling(XNamespace ns, string language) =>
        new(ns + language, new XElement(ns + "scaling", new XAttribute("x", 1), new XAttribute("y", 1)));

    /// <summary>
    /// The diagram's variables as PLCopen declarations, with an IEC address where one
    /// can be read from the variable.
    /// </summary>
    private static IEnumerable<XElement> Declarations(XNamespace ns, SequenceDiagram diagram,
        Names names)
    {
        foreach (var variable in diagram.Variables)
        {
            if (string.IsNullOrWhiteSpace(variable.Name)) continue;

            var element = new XElement(ns + "variable",
                new XAttribute("name", names.Of(variable)));

            string? address = IecAddress(variable.Address);
            if (address is not null) element.Add(new XAttribute("address", address));

            element.Add(new XElement(ns + "type", TypeOf(ns, variable)));

            if (!string.IsNullOrWhiteSpace(variable.Comment))
                element.Add(new XElement(ns + "documentation",
                    new XElement(XNamespace.Get("http://www.w3.org/1999/xhtml") + "xhtml", variable.Comment)));

            yield return element;
        }
    }

    private static XElement TypeOf(XNamespace ns, PlcVariable variable)
    {
        if (variable.Kind == VariableKind.Timer) return new XElement(ns + "derived", new XAttribute("name", "TON"));

        switch ((variable.DataType ?? "").Trim().ToUpperInvariant())
        {
            case "BOOL":
            case "BOOLEAN":
            case "":
                return new XElement(ns + "BOOL");
            case "BYTE":  return new XElement(ns + "BYTE");
            case "WORD":  return new XElement(ns + "WORD");
            case "DWORD": return new XElement(ns + "DWORD");
            case "SINT":  return new XElement(ns + "SINT");
            case "INT":   return new XElement(ns + "INT");
            case "DINT":  return new XElement(ns + "DINT");
            case "UINT":  return new XElement(ns + "UINT");
            case "UDINT": return new XElement(ns + "UDINT");
            case "REAL":  return new XElement(ns + "REAL");
            case "LREAL": return new XElement(ns + "LREAL");
            case "TIME":  return new XElement(ns + "TIME");
            case "STRING":return new XElement(ns + "string");
            default:      return new XElement(ns + "derived", new XAttribute("name", variable.DataType.Trim()));
        }
    }

    /// <summary>
    /// An address in IEC form: %I0.1 becomes %IX0.1, %Q4 becomes %QW4, and an address that
    /// already has a size letter is kept. Returns null if the address is not an input, output
    /// or marker address — the variable is then left without an address.
    /// </summary>
    private static string? IecAddress(string? address)
    {
        string raw = (address ?? "").Trim();
        if (raw.Length < 2 || raw[0] != '%') return null;

        char area = char.ToUpperInvariant(raw[1]);
        if (area is not ('I' or 'Q' or 'M')) return null;

        string rest = raw[2..];
        if (rest.Length == 0) return null;

        // The size letter (X, W, D, B) is already there.
        return char.IsLetter(rest[0])
            ? "%" + area + rest.ToUpperInvariant()
            : "%" + area + (rest.Contains('.') ? "X" : "W") + rest;
    }

    /// <summary>
    /// Helper variables for the qualified actions on the steps.
    ///
    /// S and R ⇒ a latch per variable, so an N line cannot write over it.
    ///
    /// P ⇒ an edge memory per step, so a pulse lasts exactly one scan.
    /// </summary>
    private sealed class ActionHelpers
    {
        public static ActionHelpers Build(SequenceDiagram diagram,
            List<DiagramElement> steps, Names names)
        {
            var result = new ActionHelpers();

            foreach (var step in steps)
            {
                foreach (string line in step.Items.Where(item => !string.IsNullOrWhiteSpace(item)))
                {
                    var action = StepAction.Parse(line);
                    if (action.Qualifier == "N") continue;

                    var variable = diagram.Variables.FirstOrDefault(candidate =>
                        !string.IsNullOrWhiteSpace(candidate.Name) &&
                        VariableNames.Contains(action.Name, candidate.Name));
                    if (variable is null || variable.Kind == VariableKind.Timer) continue;

                    if (action.Qualifier is "S" or "R")
                        result.Latch.TryAdd(variable, names.Of(variable) + "_laast");

                    if (action.Qualifier == "P")
                        result.Edge.TryAdd(step.Id, names.Of(step) + "_forrige");
                }
            }
            return result;
        }

        /// <summary>The latch per latched variable.</summary>
        public Dictionary<PlcVariable, string> Latch { get; } = new();

        /// <summary>Mark for the previous pass per step writing a pulse.</summary>
        public Dictionary<string, string> Edge { get; } = new();
    }

    /// <summary>A timer and the steps that drive it.</summary>
    private sealed record TimerUse(PlcVariable Timer, List<DiagramElement> DrivenBy);

    /// <summary>
    /// Substitutes the diagram's variable names with the identifiers used in the generated code.
    ///
    /// Longer names are replaced first, and a timer is read through its Q output.
    /// </summary>
    private sealed class Translator
    {
        private readonly List<(string From, string To)> _map = new();

        public Translator(SequenceDiagram diagram, Names names, bool scl)
        {
            foreach (var variable in diagram.Variables)
            {
                if (string.IsNullOrWhiteSpace(variable.Name)) continue;

                string to = names.Ref(names.Of(variable), scl);

                if (variable.Kind == VariableKind.Timer)
                    to += ".Q";     // reading a timer is reading Q

                _map.Add((variable.Name, to));
            }

            Names = diagram.Variables
                .Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
                .Select(variable => variable.Name)
                .ToList();

            _map.Sort((left, right) => right.From.Length.CompareTo(left.From.Length));
        }

        public IReadOnlyCollection<string> Names { get; }

        public string Apply(string text)
        {
            foreach (var (from, to) in _map)
                text = VariableNames.Replace(text, from, to);
            return text;
        }
    }
        private sealed class Names
        {
            private readonly Dictionary<string, string> _variables = new();
            private readonly Dictionary<string, string> _steps = new();
            private readonly Dictionary<string, string> _byName = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>Names that had to be rewritten so they could be used in a PLC.</summary>
            public List<(string From, string To)> Renamed { get; } = new();

            public string BlockName { get; }

            public string Started => "Sekvens_startet";

            public Names(SequenceDiagram diagram, List<DiagramElement> steps, List<string> notes)
            {
                BlockName = Identifier(diagram.Name, "Sekvens");

                var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    Started, BlockName
                };

                foreach (var variable in diagram.Variables)
                {
                    if (string.IsNullOrWhiteSpace(variable.Name)) continue;

                    string id = Unique(Identifier(variable.Name, "Variabel"), taken);
                    _variables[variable.Id] = id;
                    _byName[variable.Name.Trim()] = id;

                    if (!id.Equals(variable.Name, StringComparison.Ordinal))
                        Renamed.Add((variable.Name, id));
                }

                foreach (var step in steps)
                {
                    string id = Unique("Trin" + (string.IsNullOrWhiteSpace(step.Text) ? "" : "_" + Identifier(step.Text, "X", true)), taken);
                    _steps[step.Id] = id;
                }
            }

            public string Of(PlcVariable variable) =>
                _variables.GetValueOrDefault(variable.Id, "Ukendt");

            /// <summary>
            /// The identifier of a generated variable, looked up by name. Used when writing the body so the
            /// the same identifier as was used in the declaration.
            /// </summary>
            public string? ByName(string name) =>
                _byName.GetValueOrDefault((name ?? "").Trim());

            public string Of(DiagramElement step) =>
                _steps.GetValueOrDefault(step.Id, "Ukendt_trin");

            public string Ref(string identifier, bool scl) =>
                scl ? "#" + identifier : identifier;

            private static string Unique(string candidate, HashSet<string> taken)
            {
                if (taken.Add(candidate)) return candidate;

                for (int i = 2; ; i++)
                {
                    string name = $"{candidate}_{i}";
                    if (taken.Add(name)) return name;
                }
            }

            private static string Identifier(string raw, string fallback,
                bool allowLeadingDigit = false) =>
                CodeGenerator.PlcIdentifier(raw, fallback, allowLeadingDigit);
        }
    /// <summary>Where the next connection is attached in the SFC body being drawn.</summary>
    private readonly record struct Port(int LocalId);

    /// <summary>
    /// Writes the SFC body of a diagram in the PLCopen namespace.
    ///
    /// Each element gets its own position on the canvas, arrows are explicit
    /// connections, and actions are inline or reference actions declared in the pou.
    /// </summary>
    private sealed class SfcBuilder
    {
        private const string SfcElement = "http://www.3s-software.com/plcopenxml/sfc/element";
        private const string GuidName = "38391c6d-6d4a-42f8-8ee7-9f45e5adafa8";
        private const string GuidComment = "01580b27-6378-448b-8ecb-0e4b795b58d6";
        private const string GuidOrder = "bc882c11-1e91-4dd8-a6b8-2075724ed18b";
        private const string GuidInitial = "6844a48e-46c2-4cc8-a185-a478f3b99cc0";
        private const string GuidFlag = "62e1754b-7629-4e63-9cec-10ae0c536f1f";
        private const string GuidEntry = "a6b08bd8-b696-47e3-9cbf-7408b61c9ff8";
        private const string GuidExit = "a2621e18-7de3-4ea6-ae6d-89e9e0b7befd";

        private readonly SequenceDiagram _diagram;
        private readonly List<DiagramElement> _steps;
        private readonly Names _names;
        private readonly Translator _translator;
        private readonly List<string> _notes;

        private readonly List<XElement> _body = new();
        private readonly List<XElement> _actions = new();
        private readonly Dictionary<string, int> _stepIds = new();
        private int _next = 1;

        private DiagramElement _initial = null!;
        private readonly HashSet<string> _emitted = new();

        public SfcBuilder(SequenceDiagram diagram, List<DiagramElement> steps, Names names,
            Translator translator, List<string> notes)
        {
            _diagram = diagram;
            _steps = steps;
            _names = names;
            _translator = translator;
            _notes = notes;
        }

        public IReadOnlyList<XElement> ActionObjects => _actions;

        private int NextId() => _next++;

        public XElement Build()
        {
            _initial = _steps.FirstOrDefault(step => step.IsInitial) ?? _steps.First();

            var tail = Walk(_initial, null, stop: null);

            if (tail.Element is null && IsConvergence(tail.Port))
                JumpElement(tail.Port, _initial, _initial.X, _initial.Y - 80);

            // Steps that cannot be reached from the start are written out for their own sake, so
            // the engineer notices that a transition may be missing.
            foreach (var step in _steps.Where(step => !_emitted.Contains(step.Id)).ToList())
            {
                _notes.Add($"Trin {step.Text} kan ikke nås fra starttrinnet og er skrevet ud " +
                           "for sig. Se efter om det mangler en forbindelse.");
                Walk(step, null, stop: null);
            }

            return new XElement(Ns + "SFC", _body);
        }

        /// <summary>
        /// Writes a step and everything under it until the branches come together again.
        /// </summary>
        private Tail Walk(DiagramElement step, Port? incoming, DiagramElement? stop)
        {
            // A step that is written already is reached again through a jump to it.
            if (incoming is { } back && _emitted.Contains(step.Id))
            {
                var jump = JumpElement(back, step, step.X, step.Y - 10);
                return new Tail(new Port((int)jump.Attribute("localId")!), step, back, jump);
            }

            var here = new Port(EmitStep(step, incoming));
            var exits = ExitsOf(step);

            if (exits.Count == 0) return new Tail(here);
            if (exits.Count == 1) return Follow(here, exits[0], stop);

            if (step.BranchMode == BranchMode.Simultaneous &&
                exits.All(exit => exit.Child is not null))
                return Simultaneous(step, here, exits, stop);

            return Selection(step, here, exits, stop);
        }

        /// <summary>Everything that runs out of a step, with the guard that carries it there.</summary>
        private List<Exit> ExitsOf(DiagramElement step)
        {
            var exits = new List<Exit>();

            foreach (var child in _steps
                .Where(candidate => candidate.ParentIds.Contains(step.Id) && candidate != step)
                .OrderBy(candidate => candidate.X))
            {
                exits.Add(new Exit(child, null, child.Condition, child, "overgangsbetingelsen", child.X, child.Y - 40));
            }

            if (step.ReturnsToStart && step != _initial)
            {
                // A return to the start is an exit that ends in a jump to the initial step.
                exits.Add(new Exit(null, _initial, step.ReturnCondition, step, "returbetingelsen",
                    step.X, step.Y + step.Height + 20));
            }

            foreach (var jump in _diagram.Elements
                .Where(element => element.Kind == ElementKind.Jump && element.ParentIds.Contains(step.Id))
                .OrderBy(element => element.X))
            {
                var target = _steps.FirstOrDefault(s => StepNames.Same(s.Text, jump.Text));
                if (target is null)
                {
                    _notes.Add($"Springet fra trin {step.Text} peger på trin {jump.Text}, som " +
                               "ikke findes. Det er ikke kommet med.");
                    continue;
                }

                exits.Add(new Exit(null, target, jump.Condition, jump, "springets betingelse",
                    jump.X, jump.Y));
            }

            return exits;
        }

        /// <summary>
        /// One alternative exit: its transition, and then either the rest of the branch or a jump.
        /// </summary>
        private Tail Follow(Port from, Exit exit, DiagramElement? stop)
        {
            // A simultaneous convergence is fed by the branch's last step; the join's condition follows it.
            if (exit.Child is not null && exit.Child == stop && stop.JoinMode == BranchMode.Simultaneous)
                return new Tail(from, Open: true);

            var port = Transition(from, exit.Condition, exit.Owner, exit.What, exit.X, exit.Y);

            if (exit.Child is not null)
                return exit.Child == stop ? new Tail(port, Open: true) : Walk(exit.Child, port, stop);

            var jump = JumpElement(port, exit.Target!, exit.X, exit.Y + 30);
            return new Tail(new Port((int)jump.Attribute("localId")!), exit.Target, port, jump);
        }

        /// <summary>Writes a selection divergence and everything behind its branches.</summary>
        private Tail Selection(DiagramElement step, Port from, List<Exit> exits, DiagramElement? stop)
        {
            var divergence = new XElement(Ns + "selectionDivergence",
                new XAttribute("localId", NextId()),
                Position(step.X, step.Y + step.Height + 20),
                In(from.LocalId));

            foreach (var _ in exits)
                divergence.Add(Out("sfc"));

            _body.Add(divergence);

            var branch = new Port((int)divergence.Attribute("localId")!);
            var join = Rejoin(exits);

            var tails = exits.Select(exit => Follow(branch, exit, join ?? stop)).ToList();

            if (join is not null)
                return Walk(join, new Port(Converge(tails, step)), stop);

            // No step where the branches come together: they share one convergence and end there.
            var jumped = tails.Where(tail => tail.JumpTarget is not null).ToList();

            if (jumped.Count > 0 && !tails.Any(tail => tail.Open) &&
                jumped.All(tail => tail.JumpTarget == jumped[0].JumpTarget))
            {
                // Every jumping branch points at the same step, and no branch is open.
                // The separate jumps are removed; the branches share one convergence
                // followed by a single jump.

                foreach (var tail in jumped) _body.Remove(tail.Element!);

                var returning = tails.Select(tail =>
                    tail.JumpTarget is not null
                        ? new Tail(tail.Before, null)
                        : tail).ToList();

                int convergent = Converge(returning, step);

                var back = JumpElement(new Port(convergent), jumped[0].JumpTarget!,
                    step.X, step.Y + step.Height + 60);
                return new Tail(new Port((int)back.Attribute("localId")!), jumped[0].JumpTarget,
                    new Port(convergent), back);
            }

            int converge = Converge(tails, step);
            bool open = tails.Any(tail => tail.Open);

            return new Tail(new Port(converge), null, default, null, open);
        }

        /// <summary>
        /// Writes a simultaneous divergence behind the step's common condition, its branches,
        /// and the convergence where they meet again.
        /// </summary>
        private Tail Simultaneous(DiagramElement step, Port from, List<Exit> exits, DiagramElement? stop)
        {
            var port = Transition(from, step.BranchCondition, step, "den fælles betingelse",
                step.X, step.Y + step.Height + 20);

            var divergence = new XElement(Ns + "simultaneousDivergence",
                new XAttribute("localId", NextId()),
                Position(step.X, step.Y + step.Height + 50),
                In(port.LocalId));

            foreach (var _ in exits)
                divergence.Add(Out("sfc"));

            _body.Add(divergence);

            var branch = new Port((int)divergence.Attribute("localId")!);
            var join = Rejoin(exits);

            var tails = exits.Select(exit => exit.Child != join
                ? Walk(exit.Child!, branch, join ?? stop)
                : new Tail(branch)).ToList();

            var convergence = new XElement(Ns + "simultaneousConvergence",
                new XAttribute("localId", NextId()),
                Position(step.X, step.Y + step.Height + 90));

            foreach (var tail in tails)
                convergence.Add(InSfc(tail.Port.LocalId));

            convergence.Add(Out());
            _body.Add(convergence);

            var joined = new Port((int)convergence.Attribute("localId")!);

            if (join is null)
                return new Tail(joined, Open: tails.Any(tail => tail.Open));

            var into = Transition(joined, join.Condition, join, "overgangsbetingelsen", join.X, join.Y - 40);
            return Walk(join, into, stop);
        }

        private int Converge(List<Tail> tails, DiagramElement step)
        {
            var convergence = new XElement(Ns + "selectionConvergence",
                new XAttribute("localId", NextId()),
                Position(step.X, step.Y + step.Height + 120));

            foreach (var tail in tails)
                convergence.Add(InSfc(tail.Port.LocalId));

            convergence.Add(Out());
            _body.Add(convergence);

            return (int)convergence.Attribute("localId")!;
        }

        /// <summary>
        /// The step the branches come together in, if there is one.
        ///
        /// That is the first step, not itself a direct exit, that two or more branches
        /// reach; failing that, the target of a jump that another branch reaches.
        /// </summary>
        private DiagramElement? Rejoin(List<Exit> exits)
        {
            // The steps each branch reaches downstream.
            var downstream = exits.Select(exit => exit.Child is null
                ? new HashSet<string>()
                : Downstream(exit.Child)).ToList();

            foreach (var step in _steps)
            {
                bool direct = exits.Any(exit => ReferenceEquals(exit.Child, step));
                int reached = downstream.Count(set => set.Contains(step.Id));

                if (!direct && reached > 1) return step;
            }

            // One branch jumps to a step that another branch reaches: that is where
            // the branches come back together.
            for (int i = 0; i < exits.Count; i++)
            {
                var target = exits[i].Target;
                if (target is null || exits[i].Child is not null) continue;

                for (int j = 0; j < exits.Count; j++)
                    if (j != i && downstream[j].Contains(target.Id)) return target;
            }

            return null;
        }

        private HashSet<string> Downstream(DiagramElement step)
        {
            var found = new HashSet<string>();
            var queue = new Queue<DiagramElement>();
            queue.Enqueue(step);

            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                if (!found.Add(current.Id)) continue;

                foreach (var child in _steps.Where(c => c.ParentIds.Contains(current.Id) && c != current))
                    queue.Enqueue(child);
            }

            return found;
        }

        /// <summary>
        /// Writes a step, or returns the one already written. One element in the
        /// body per step.
        /// </summary>
        private int EmitStep(DiagramElement step, Port? incoming)
        {
            if (_stepIds.TryGetValue(step.Id, out int existing)) return existing;

            int id = NextId();
            _stepIds[step.Id] = id;
            _emitted.Add(step.Id);

            var element = new XElement(Ns + "step",
                new XAttribute("localId", id),
                new XAttribute("name", _names.Of(step)),
                new XAttribute("initialStep", ReferenceEquals(step, _initial) ? "true" : "false"),
                Position(step.X, step.Y),
                incoming is { } into ? In(into.LocalId) : NoIn());

            element.Add(Out("sfc"));

            // The action connection only when the step has lines.
            if (step.Items.Any(line => !string.IsNullOrWhiteSpace(line)))
                element.Add(new XElement(Ns + "connectionPointOutAction",
                    new XAttribute("formalParameter", "x")));

            StepActions(step, element);

            _body.Add(element);

            Actions(step, id);
            return id;
        }

        /// <summary>
        /// Whether a port is a selection or simultaneous convergence, i.e. a junction in its own right.
        /// </summary>
        private bool IsConvergence(Port port) =>
            _body.Any(element => (string?)element.Attribute("localId") == port.LocalId.ToString() &&
                                 (element.Name == Ns + "selectionConvergence" ||
                                  element.Name == Ns + "simultaneousConvergence"));

        /// <summary>
        /// A jump to a step, placed at the given coordinates.
        /// </summary>
        private XElement JumpElement(Port from, DiagramElement target, double x, double y)
        {
            var element = new XElement(Ns + "jumpStep",
                new XAttribute("localId", NextId()),
                new XAttribute("targetName", _names.Of(target)),
                Position(x, y),
                In(from.LocalId));

            _body.Add(element);
            return element;
        }

        /// <summary>
        /// A step's actions as an actionBlock beside the step, one per line with its qualifier.
        /// Timer lines and names that are not in the variable list go into a code action
        /// of the step's own; unknown names are written there as comments and noted.
        /// </summary>
        private void Actions(DiagramElement step, int stepId)
        {
            if (step.Items.Count == 0) return;

            var lines = new List<(string Name, string Qualifier)>();
            var code = new List<string>();

            // A timer line calls the timer with the step's active flag as IN.
            string stepTime = _names.Of(step) + ".x";

            foreach (string line in step.Items
                .Where(item => !string.IsNullOrWhiteSpace(item)))
            {
                var action = StepAction.Parse(line);
                string name = action.Name;

                var timer = _diagram.Variables.FirstOrDefault(v =>
                    v.Kind == VariableKind.Timer && StepNames.Same(v.Name, name));

                if (timer is not null)
                {
                    code.Add($"{_names.Of(timer)}(IN := {stepTime}, PT := {CodeGenerator.Preset(timer, _notes)});");
                    continue;
                }

                var variable = _diagram.Variables.FirstOrDefault(v => StepNames.Same(v.Name, name));

                if (variable is not null)
                {
                    lines.Add((_names.Of(variable), action.Qualifier));
                    continue;
                }

                // Not in the variable list: comment it out, and say so
                code.Add($"(* {name.Trim()} *)");
                _notes.Add($"“{name.Trim()}” på trin {step.Text} står ikke i variabellisten " +
                           "og er skrevet ud som en kommentar.");
            }

            // The code lines go into an ST action of their own, referenced with qualifier N.
            if (code.Count > 0)
            {
                string actionName = _names.Of(step) + "_kode";

                _actions.Add(new XElement(Ns + "action",
                    new XAttribute("name", actionName),
                    new XElement(Ns + "body", new XElement(Ns + "ST",
                        new XElement(XNamespace.Get("http://www.w3.org/1999/xhtml") + "xhtml",
                            string.Join("\n", code))))));

                lines.Add((actionName, "N"));
            }

            if (lines.Count == 0) return;

            var block = new XElement(Ns + "actionBlock",
                new XAttribute("localId", NextId()),
                Position(step.X + step.Width + 30, step.Y),
                In(stepId));

            foreach (var (name, qualifier) in lines)
            {
                block.Add(new XElement(Ns + "action",
                    new XAttribute("localId", NextId()),
                    new XAttribute("qualifier", qualifier),
                    new XElement(Ns + "relPosition", new XAttribute("x", 0), new XAttribute("y", 0)),
                    new XElement(Ns + "reference", new XAttribute("name", name)),
                    Out()));
            }

            _body.Add(block);
        }

        /// <summary>
        /// Attaches a step's entry and exit action as CODESYS element data on the step.
        /// </summary>
        private void StepActions(DiagramElement step, XElement element)
        {
            if (!step.HasEntryAction && !step.HasExitAction) return;

            var attributes = new List<XElement>
            {
                Attribute(GuidName, _names.Of(step)),
                Attribute(GuidComment, "FALSE"),
                Attribute(GuidOrder, "0"),
                Attribute(GuidInitial, ReferenceEquals(step, _initial) ? "TRUE" : "FALSE"),
                Attribute(GuidFlag, "FALSE"),
            };

            if (step.HasEntryAction)
                attributes.Add(Attribute(GuidEntry, ActionObject(step, step.EntryAction, "_entry")));

            if (step.HasExitAction)
                attributes.Add(Attribute(GuidExit, ActionObject(step, step.ExitAction, "_exit")));

            element.Add(new XElement(Ns + "addData",
                new XElement(Ns + "data",
                    new XAttribute("name", SfcElement),
                    new XAttribute("handleUnknown", "implementation"),
                    new XElement(XNamespace.None + "attributes", attributes))));
        }

        /// <summary>
        /// Writes an entry or exit action as its own ST action object and
        /// returns the name it is referenced by. The name only has to be unique within
        /// the pou.
        /// </summary>
        private string ActionObject(DiagramElement step, string action, string suffix)
        {
            string name = _names.Of(step) + suffix;
            var lines = ActionLines(action, _names, scl: false);

            _actions.Add(new XElement(Ns + "action",
                new XAttribute("name", name),
                new XElement(Ns + "body", new XElement(Ns + "ST",
                    new XElement(XNamespace.Get("http://www.w3.org/1999/xhtml") + "xhtml",
                        string.Join("\n", lines))))));

            return name;
        }

        private static XElement Attribute(string guid, string value) =>
            new(XNamespace.None + "attribute", new XAttribute("guid", guid), value);

        /// <summary>An arrow between steps, with its guard written as an expression.</summary>
        private Port Transition(Port from, string? condition, DiagramElement owner,
            string what, double x, double y)
        {
            int id = NextId();
            string text = condition?.Trim() ?? "";

            // A missing guard is written as FALSE.
            if (text.Length == 0)
            {
                _notes.Add($"Trin {owner.Text}: {what} mangler. Overgangen er skrevet med FALSE, " +
                           "så sekvensen ikke går videre ved et uheld.");
                text = "FALSE";
            }
            else
            {
                string? structured = ConditionExpression.ToStructuredText(
                    text, _translator.Names, _translator.Apply);
                if (structured is not null) text = structured;
                else
                {
                    _notes.Add($"Trin {owner.Text}: {what} «{text}» kunne ikke læses som et udtryk. " +
                               "Den er skrevet ud som den står og skal rettes i CODESYS.");
                    text = _translator.Apply(text);
                }
            }

            int condId = NextId();

            _body.Add(new XElement(Ns + "inVariable",
                new XAttribute("localId", condId),
                Position(x, y),
                Out(),
                new XElement(Ns + "expression", text)));

            _body.Add(new XElement(Ns + "transition",
                new XAttribute("localId", id),
                Position(x, y),
                InSfc(from.LocalId),
                new XElement(Ns + "condition", In(condId))));

            return new Port(id);
        }

        private static XElement Position(double x, double y) =>
            new(Ns + "position", new XAttribute("x", (int)Math.Round(x)), new XAttribute("y", (int)Math.Round(y)));

        private static XElement In(int refLocalId) =>
            new(Ns + "connectionPointIn", new XElement(Ns + "connection",
                new XAttribute("refLocalId", refLocalId)));

        private static XElement InSfc(int refLocalId) =>
            new(Ns + "connectionPointIn", new XElement(Ns + "connection",
                new XAttribute("refLocalId", refLocalId),
                new XAttribute("formalParameter", "sfc")));

        private static XElement NoIn() => new(Ns + "connectionPointIn");

        private static XElement Out(string? branch = null)
        {
            var element = new XElement(Ns + "connectionPointOut");
            if (branch is not null) element.Add(new XAttribute("formalParameter", branch));
            return element;
        }

        private static readonly XNamespace Ns = PlcOpenNamespace;

        /// <summary>
        /// One way out of a step: where it goes, and under what condition.
        ///
        /// <paramref name="Child"/> is the step that follows when the guard is true; <paramref name="Target"/>
        /// is the step a jump goes to. Only one of the two is set.
        /// </summary>
        private readonly record struct Exit(
            DiagramElement? Child, DiagramElement? Target, string? Condition,
            DiagramElement Owner, string What, double X, double Y);

        /// <summary>
        /// Where a branch ends.
        ///
        /// A branch that ran into the step where the branches join is <paramref name="Open"/>.
        /// A branch that ends in a jump carries its target, the port before the jump and the jump element.
        /// </summary>
        private sealed record Tail(Port Port, DiagramElement? JumpTarget = null,
            Port Before = default, XElement? Element = null, bool Open = false);
    }
}
