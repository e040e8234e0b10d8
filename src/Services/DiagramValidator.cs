/*
 * Checks a sequence diagram for problems and returns them as DiagramIssue records, sorted by
 * severity and then by title. Check keeps only the step elements, returns a single hint when there
 * are none, and otherwise builds an id lookup and runs a fixed chain of checks that all append to
 * one shared issue list. The graph is held in ParentIds: each step or jump lists the ids of the
 * elements it follows, so "children" are found by searching for steps that name a given id. Jumps,
 * variables and action lines are checked against the whole element list and the variable list. The
 * order of the checks has no effect on the result, because the list is sorted at the end.
 */
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Finder mulige problemer i et diagram — noget eleven ikke har set med egne øjne.
/// Meldingerne kommer som fejl, advarsler og hints, sorteret efter alvor og derefter titel.
/// </summary>
public static partial class DiagramValidator
{
    public static IReadOnlyList<DiagramIssue> Check(SequenceDiagram diagram)
    {
        var issues = new List<DiagramIssue>();
        var steps = diagram.Elements.Where(element => element.Kind == ElementKind.Step).ToList();

        if (steps.Count == 0)
        {
            issues.Add(new DiagramIssue(IssueSeverity.Hint, "Diagrammet er tomt",
                "Sæt et trin ind for at komme i gang — tryk Ctrl+T eller vælg Trin i værktøjslinjen."));
            return issues;
        }

        // Step ids must be unique, because ToDictionary throws on a repeated key. Only steps go
        // into this lookup, so a parent id that names a jump or another non-step element does not
        // resolve in any check that uses byId.
        var byId = steps.ToDictionary(step => step.Id);
        CheckStart(steps, issues);
        CheckReachable(steps, byId, issues);
        CheckNumbers(steps, issues);
        CheckConditions(steps, byId, issues);
        CheckBranches(steps, issues);
        CheckEndings(diagram, steps, issues);
        CheckCycles(steps, byId, issues);
        CheckJumps(diagram, steps, issues);
        CheckPrecedence(diagram, issues);
        CheckDuplicateVariables(diagram, issues);
        CheckActionConflicts(diagram, issues);
        CheckVariables(diagram, steps, issues);

        // OrderBy and ThenBy are stable, so issues with the same severity and title keep the order
        // in which the checks added them. Severity follows the underlying order of the
        // IssueSeverity enum.
        return issues
            .OrderBy(issue => issue.Severity)
            .ThenBy(issue => issue.Title, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>
    /// The raw Text is used without trimming. Blank text gets a generic label, so two unnumbered
    /// steps produce identical names in messages.
    /// </summary>
    private static string Name(DiagramElement step)
        => string.IsNullOrWhiteSpace(step.Text) ? "Et trin uden nummer" : $"Trin {step.Text}";

    private static void CheckStart(List<DiagramElement> steps, List<DiagramIssue> issues)
    {
        var starts = steps.Where(step => step.IsInitial).ToList();
        if (starts.Count == 0)
        {
            // First() cannot fail here, because Check returns early when there are no steps. The
            // issue points at the step with the smallest Y.
            issues.Add(new DiagramIssue(IssueSeverity.Error, "Der er intet initialtrin",
                "Sekvensen ved ikke hvor den skal starte. Markér det første trin og sæt flueben i “Initialtrin”.",
                steps.OrderBy(step => step.Y).First().Id));
        }
        else if (starts.Count > 1)
        {
            // With three initial steps, the title reads "Der er 3 initialtrin". All three are
            // named in the text, and the issue points at the second one in list order.
            issues.Add(new DiagramIssue(IssueSeverity.Error, $"Der er {starts.Count} initialtrin",
                "Kun ét trin må være starttrin. Disse er markeret: " + string.Join(", ", starts.Select(Name)) + ".",
                starts[1].Id));
        }
    }

    /// <summary>
    /// Reachability is checked locally. A non-initial step passes when at least one of its
    /// ParentIds names an existing step, and no path from the initial step is traced.
    /// </summary>
    private static void CheckReachable(List<DiagramElement> steps, Dictionary<string, DiagramElement> byId, List<DiagramIssue> issues)
    {
        foreach (var step in steps)
        {
            if (step.IsInitial)
            {
                continue;
            }

            // A step whose only parent is a jump fails this test and also gets a warning from the
            // loop below, because jumps are not in byId.
            if (step.ParentIds.Where(byId.ContainsKey).ToList().Count == 0)
            {
                issues.Add(new DiagramIssue(IssueSeverity.Error, $"{Name(step)} kan ikke nås",
                    "Trinnet følger ikke efter noget andet trin, så sekvensen kommer aldrig frem til det. Træk det op under et trin, eller tilføj en forgænger i egenskabspanelet.",
                    step.Id));
            }

            // Each unresolved parent id adds its own warning. A step with two deleted parents
            // therefore gets the unreachable error plus two warnings.
            foreach (var orphan in step.ParentIds.Where(id => !byId.ContainsKey(id)))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{Name(step)} peger på et slettet trin",
                    "En af trinnets forgængere findes ikke længere. Fjern den i egenskabspanelet.", step.Id));
            }
        }
    }

    private static void CheckNumbers(List<DiagramElement> steps, List<DiagramIssue> issues)
    {
        foreach (var step in steps.Where(step => string.IsNullOrWhiteSpace(step.Text)))
        {
            issues.Add(new DiagramIssue(IssueSeverity.Warning, "Et trin mangler nummer",
                "Trinnet står uden nummer, så det er svært at henvise til i koden og i undervisningen.", step.Id));
        }

        // Numbers are trimmed and compared case-insensitively in the current culture. For example,
        // "3", " 3" and "3" form one group with Key "3" and Count 3, and the warning points at the
        // second step in the group.
        var duplicates = steps
            .Where(step => !string.IsNullOrWhiteSpace(step.Text))
            .GroupBy(step => step.Text.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .Where(group => group.Count() > 1);

        foreach (var group in duplicates)
        {
            issues.Add(new DiagramIssue(IssueSeverity.Warning,
                $"Trinnummer {group.Key} bruges {group.Count()} gange",
                "To trin med samme nummer bliver forvekslet — både af eleven og senere af kodegenereringen.",
                group.Skip(1).First().Id));
        }
    }

    private static void CheckConditions(List<DiagramElement> steps, Dictionary<string, DiagramElement> byId, List<DiagramIssue> issues)
    {
        foreach (var step in steps)
        {
            // Only parents that resolve to steps count, so a step that follows only a jump or a
            // deleted id is not asked for a transition condition.
            var parents = step.ParentIds.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
            // Grenene efter en samtidig deling starter på delingens fælles betingelse, som CheckBranches tjekker.
            var sharedSplit = parents.Count == 1 && parents[0].BranchMode == BranchMode.Simultaneous
                && steps.Count(child => child.ParentIds.Contains(parents[0].Id)) > 1;
            // Initial steps without parents fall outside parents.Count > 0 and are never asked for
            // a condition.
            if (parents.Count > 0 && !sharedSplit && string.IsNullOrWhiteSpace(step.Condition))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{Name(step)} mangler en betingelse",
                    "Der står ikke hvad der skal være opfyldt, før sekvensen går videre til trinnet. Skriv det i “Overgangsbetingelse”.", step.Id));
            }

            if (step.ReturnsToStart && string.IsNullOrWhiteSpace(step.ReturnCondition))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{Name(step)} mangler en returbetingelse",
                    "Trinnet går tilbage til start, men der står ikke hvornår det skal ske.", step.Id));
            }
        }
    }

    private static void CheckDuplicateVariables(SequenceDiagram diagram, List<DiagramIssue> issues)
    {
        // Samme navn to gange, og samme adresse til flere variabler: begge dele er næsten altid en tastefejl.
        var byName = diagram.Variables.Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .GroupBy(variable => variable.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1);
        foreach (var group in byName)
        {
            issues.Add(new DiagramIssue(IssueSeverity.Error, $"{group.Count()} variabler hedder “{group.Key}”",
                "De kan ikke skelnes fra hinanden i betingelser eller i den kode programmet skriver. Giv dem hver sit navn."));
        }

        var byAddress = diagram.Variables.Where(variable => !string.IsNullOrWhiteSpace(variable.Address))
            .GroupBy(variable => variable.Address.Trim(), StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Count() > 1);
        foreach (var group in byAddress)
        {
            // The message lists the names as typed, including blank ones, since only the address
            // has to be non-blank to be grouped.
            issues.Add(new DiagramIssue(IssueSeverity.Warning,
                $"Adressen {group.Key} bruges af {group.Count()} variabler",
                string.Join(", ", group.Select(variable => "“" + variable.Name + "”")) + " peger alle samme sted hen og vil følges ad i PLC'en. Det er næsten altid en tastefejl."));
        }
    }

    private static void CheckActionConflicts(SequenceDiagram diagram, List<DiagramIssue> issues)
    {
        // The steps are recomputed from the diagram instead of being passed in, so this check sees
        // the same step set that Check built.
        var steps = diagram.Elements.Where(element => element.Kind == ElementKind.Step).ToList();

        // Hvilke trin styrer hver udgang.
        var assignedBy = new Dictionary<string, List<DiagramElement>>(StringComparer.CurrentCultureIgnoreCase);
        foreach (var step in steps)
        {
            foreach (var line in new[] { step.EntryAction, step.ExitAction })
            {
                // Only the assigned name from each ReadAll pair is used. The map is
                // case-insensitive in the current culture, so "Motor" and "motor" share one owner
                // list.
                foreach (var (name, _) in ActionAssignment.ReadAll(line))
                {
                    if (!assignedBy.TryGetValue(name, out var owners))
                    {
                        assignedBy[name] = owners = [];
                    }

                    // The ownership check keeps a step that assigns the same output in both its
                    // entry and its exit action from being listed twice in the message.
                    if (!owners.Contains(step))
                    {
                        owners.Add(step);
                    }
                }
            }
        }

        if (assignedBy.Count == 0)
        {
            return;
        }

        foreach (var step in steps)
        {
            foreach (var line in step.Items.Where(line => !string.IsNullOrWhiteSpace(line)))
            {
                var action = StepAction.Parse(line);
                // Only actions with the N qualifier are compared. S, R and any other qualifier
                // never trigger this warning.
                if (action.Qualifier != "N")
                {
                    continue;
                }

                // The N line and the entry or exit assignments meet only through the variable
                // list. The first variable that VariableNames.Contains matches against the action
                // name is used, and its trimmed name is looked up in assignedBy. An output that
                // has no matching variable is never reported here.
                var variable = diagram.Variables.FirstOrDefault(candidate =>
                    !string.IsNullOrWhiteSpace(candidate.Name) && VariableNames.Contains(action.Name, candidate.Name));
                if (variable is null || !assignedBy.TryGetValue(variable.Name.Trim(), out var owners))
                {
                    continue;
                }

                // The owner list can include the very step that holds the N line. Each matching N
                // line adds its own warning.
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"“{variable.Name}” styres to steder fra",
                    $"Udgangen står som N på {Name(step).ToLowerInvariant()} og sættes samtidig i en " +
                    $"ind- eller udgangsaktion på {string.Join(" og ", owners.Select(other => Name(other).ToLowerInvariant()))}. " +
                    "N'et skrives i hvert gennemløb og vinder, så aktionen får ingen virkning. Vælg én af delene — " +
                    "eller brug S og R i stedet for N, hvis udgangen skal blive stående.", step.Id));
            }
        }
    }

    private static void CheckPrecedence(SequenceDiagram diagram, List<DiagramIssue> issues)
    {
        // Uklare OG/ELLER-blandinger er en hyppig kilde til forkerte betingelser, og det samme gælder i den kode som genereres.
        var variables = diagram.Variables.Select(variable => variable.Name).ToList();
        if (variables.Count == 0)
        {
            return;
        }

        foreach (var element in diagram.Elements)
        {
            foreach (var (condition, place) in Conditions(element))
            {
                if (ConditionExpression.MixesAndOrWithoutBrackets(condition, variables))
                {
                    // Jumps have no step name, so they are identified by the target number in
                    // their Text.
                    var who = element.Kind == ElementKind.Jump ? $"Springet til trin {element.Text}" : Name(element);
                    issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{who}: OG og ELLER blandet uden parenteser",
                        $"«{condition.Trim()}» i {place} læses som om der stod parenteser om OG-delen, fordi OG binder hårdere end ELLER. "
                        + "Det gælder også i den kode der genereres. Sæt parenteser om det du mener, fx (A ELLER B) OG C.", element.Id));
                }
            }
        }
    }

    /// <summary>
    /// A step yields up to three conditions: the transition condition, the return condition (only
    /// when ReturnsToStart is set), and the branch condition whatever its BranchMode. A jump yields
    /// only its transition condition, and every other kind yields nothing.
    /// </summary>
    private static IEnumerable<(string Condition, string Place)> Conditions(DiagramElement element)
    {
        if (element.Kind != ElementKind.Step && element.Kind != ElementKind.Jump)
        {
            yield break;
        }

        if (!string.IsNullOrWhiteSpace(element.Condition))
        {
            yield return (element.Condition, "overgangsbetingelsen");
        }

        if (element.Kind != ElementKind.Step)
        {
            yield break;
        }

        if (element.ReturnsToStart && !string.IsNullOrWhiteSpace(element.ReturnCondition))
        {
            yield return (element.ReturnCondition, "returbetingelsen");
        }

        if (!string.IsNullOrWhiteSpace(element.BranchCondition))
        {
            yield return (element.BranchCondition, "den fælles betingelse");
        }
    }

    private static void CheckJumps(SequenceDiagram diagram, List<DiagramElement> steps, List<DiagramIssue> issues)
    {
        // Each jump is checked on its own and can collect up to three warnings: a missing or
        // unknown target, a missing condition, and no parent.
        foreach (var jump in diagram.Elements.Where(element => element.Kind == ElementKind.Jump))
        {
            if (string.IsNullOrWhiteSpace(jump.Text))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, "Et spring mangler et måltrin",
                    "Der står ikke hvilket trin sekvensen fortsætter ved. Skriv trinnummeret i egenskabspanelet.", jump.Id));
            }
            else if (!steps.Any(step => StepNames.Same(step.Text, jump.Text)))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"Springet peger på trin {jump.Text}, som ikke findes",
                    "Der er ikke noget trin med det nummer i diagrammet, så springet fører ingen steder hen.", jump.Id));
            }

            if (string.IsNullOrWhiteSpace(jump.Condition))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, "Et spring mangler betingelse",
                    "Der står ikke hvornår springet sker, så sekvensen ville forlade grenen med det samme.", jump.Id));
            }

            // Only the number of links is checked here, not whether they resolve, so a jump whose
            // parent was deleted passes this test.
            if (jump.ParentIds.Count == 0)
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, "Et spring hænger ikke under et trin",
                    "Springet er ikke koblet på en gren, så der er ikke noget der kan udløse det.", jump.Id));
            }
        }
    }

    private static void CheckBranches(List<DiagramElement> steps, List<DiagramIssue> issues)
    {
        foreach (var step in steps)
        {
            // Only steps are counted as children. A simultaneous step followed by one step and one
            // jump counts as a single branch and is skipped below.
            var children = steps.Count(child => child.ParentIds.Contains(step.Id));
            if (step.BranchMode == BranchMode.Simultaneous && children > 1 && string.IsNullOrWhiteSpace(step.BranchCondition))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{Name(step)} mangler den fælles betingelse",
                    "Grenene efter trinnet er samtidige, så én fælles betingelse sætter dem alle i gang — men den er ikke skrevet endnu.", step.Id));
            }

            if (step.BranchMode != BranchMode.Simultaneous || children < 2)
            {
                continue;
            }

            // En samtidig deling samles normalt ét sted, der hvor alle grene skal være færdige. En «eller»-samling får i stedet sekvensen til at fortsætte
            // allerede ved den første færdige gren.
            var joins = steps.Where(candidate => candidate.ParentIds.Count > 1 && Reaches(steps, step, candidate)).ToList();
            if (joins.Count == 0)
            {
                issues.Add(new DiagramIssue(IssueSeverity.Hint, $"Grenene efter {Name(step).ToLowerInvariant()} samles ikke igen",
                    "En samtidig deling samles normalt i ét trin, hvor alle grene skal være færdige.", step.Id));
            }
            else if (joins.Any(join => join.JoinMode != BranchMode.Simultaneous))
            {
                var join = joins.First(candidate => candidate.JoinMode != BranchMode.Simultaneous);
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{Name(join)} samler en samtidig deling som en eller-samling",
                    $"Grenene starter samtidigt fra {Name(step).ToLowerInvariant()}, men samles som “den gren der når frem først”. "
                    + "Så fortsætter sekvensen selv om den anden gren ikke er færdig. Vælg “Og” under Samling.", join.Id));
            }
        }
    }

    /// <summary>
    /// A breadth-first search that follows child links, meaning steps whose ParentIds contain the
    /// current id. Because from is marked as visited at the start, it counts as reached only when a
    /// cycle leads back to it. Each dequeue scans every step, so one call costs up to n²
    /// comparisons on n steps.
    /// </summary>
    private static bool Reaches(List<DiagramElement> steps, DiagramElement from, DiagramElement target)
    {
        var visited = new HashSet<string> { from.Id };
        var queue = new Queue<string>();
        queue.Enqueue(from.Id);
        while (queue.Count > 0)
        {
            var current = queue.Dequeue();
            foreach (var next in steps.Where(candidate => candidate.ParentIds.Contains(current)))
            {
                if (next.Id == target.Id)
                {
                    return true;
                }

                // HashSet.Add returns false for ids that were already queued. This stops the
                // search from looping forever in a cyclic diagram.
                if (visited.Add(next.Id))
                {
                    queue.Enqueue(next.Id);
                }
            }
        }

        return false;
    }

    private static void CheckEndings(SequenceDiagram diagram, List<DiagramElement> steps, List<DiagramIssue> issues)
    {
        // En blind ende er et trin som intet trin eller spring følger efter, og som ikke vender tilbage til starten.
        var hasSuccessor = diagram.Elements
            .Where(element => element.Kind is ElementKind.Step or ElementKind.Jump)
            .SelectMany(element => element.ParentIds)
            .ToHashSet();

        foreach (var step in steps)
        {
            if (!hasSuccessor.Contains(step.Id) && !step.ReturnsToStart)
            {
                issues.Add(new DiagramIssue(IssueSeverity.Warning, $"{Name(step)} er en blind ende",
                    "Der følger intet efter trinnet, og det vender ikke tilbage til start. Sæt flueben i “Sidste trin i grenen”, eller kobl et trin på efter det.", step.Id));
            }
        }
    }

    private static void CheckCycles(List<DiagramElement> steps, Dictionary<string, DiagramElement> byId, List<DiagramIssue> issues)
    {
        // A missing key acts as the unvisited state, because 0 is never stored. The search runs
        // upward through parent links instead of down through children.
        var state = new Dictionary<string, int>(); // 0 ubesøgt, 1 under behandling, 2 færdig
        DiagramElement? ring = null; // det trin hvor ringen sluttede — det ligger selv i ringen

        bool Visit(DiagramElement step)
        {
            if (state.TryGetValue(step.Id, out var current))
            {
                if (current == 1)
                {
                    // A step met again while still at state 1 lies on the current path, so it is
                    // part of the ring. For example, if A lists B and B lists A, then Visit(A)
                    // marks A, visits B, and meets A again, so ring becomes A.
                    ring = step;
                    return true;
                }

                if (current == 2)
                {
                    return false;
                }
            }

            state[step.Id] = 1;
            foreach (var parentId in step.ParentIds)
            {
                // Parent ids that do not resolve to a step are skipped. A step that lists itself
                // as its own parent is caught as a ring of one.
                if (byId.TryGetValue(parentId, out var parent) && Visit(parent))
                {
                    return true;
                }
            }

            state[step.Id] = 2;
            return false;
        }

        foreach (var step in steps)
        {
            if (Visit(step))
            {
                issues.Add(new DiagramIssue(IssueSeverity.Error, "Sekvensen går i ring",
                    $"Forbindelserne omkring {Name(ring!).ToLowerInvariant()} peger tilbage i sig selv. Frakobl en af forbindelserne for at bryde ringen.", ring!.Id));
                // The method stops after the first ring, so at most one cycle error is reported
                // however many rings exist.
                return;
            }
        }
    }

    private static void CheckVariables(SequenceDiagram diagram, List<DiagramElement> steps, List<DiagramIssue> issues)
    {
        if (diagram.Variables.Count == 0)
        {
            return;
        }

        // Al den tekst eleven har skrevet samles: betingelser, aktioner, tekster og navnene i aktionslinjerne.
        var texts = new List<string>();
        foreach (var step in steps)
        {
            texts.Add(step.Condition);
            texts.Add(step.ReturnCondition);
            texts.Add(step.BranchCondition);
            texts.Add(step.EntryAction);
            texts.Add(step.ExitAction);
            // Action lines contribute only the name returned by StepAction.NameOf, not their
            // qualifier or other text.
            texts.AddRange(step.Items.Select(StepAction.NameOf));
        }

        foreach (var element in diagram.Elements.Where(el => el.Kind != ElementKind.Step))
        {
            // Jumps contribute their condition, because their Text holds a target step number.
            // Other non-step kinds contribute their Text.
            texts.Add(element.Kind == ElementKind.Jump ? element.Condition : element.Text);
            texts.AddRange(element.Items.Select(StepAction.NameOf));
        }

        // A variable counts as used when VariableNames.Contains matches its name in any of the
        // collected texts. All unused names are gathered into one hint that carries no element id.
        var unused = diagram.Variables.Where(variable => !string.IsNullOrWhiteSpace(variable.Name))
            .Where(variable => !texts.Any(text => VariableNames.Contains(text, variable.Name)))
            .Select(variable => variable.Name)
            .ToList();

        if (unused.Count > 0)
        {
            issues.Add(new DiagramIssue(IssueSeverity.Hint, unused.Count == 1 ? "Én variabel bruges ikke" : $"{unused.Count} variabler bruges ikke",
                "Disse står i variabellisten, men optræder ingen steder i diagrammet: " + string.Join(", ", unused) + "."));
        }

        // Har eleven skrevet et navn i en aktionslinje som ikke findes i variabellisten, giver det et hint.
        foreach (var step in steps)
        {
            foreach (var line in step.Items.Where(line => !string.IsNullOrWhiteSpace(line)))
            {
                var name = StepAction.NameOf(line);
                // Each non-blank action line whose name matches no variable adds its own hint, so
                // the same unknown name used on three steps gives three hints.
                if (!diagram.Variables.Any(variable => !string.IsNullOrWhiteSpace(variable.Name) && VariableNames.Contains(name, variable.Name)))
                {
                    issues.Add(new DiagramIssue(IssueSeverity.Hint, $"“{name}” står ikke i variabellisten",
                        $"Udgangen er skrevet på {Name(step).ToLowerInvariant()}, men findes ikke som variabel. Det kan være en tastefejl, eller en variabel du endnu ikke har oprettet.", step.Id));
                }
            }
        }
    }
}
