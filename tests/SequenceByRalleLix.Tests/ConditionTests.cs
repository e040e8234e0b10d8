/*
 * Exercises the diagram model end to end. Small step diagrams are built in memory with the Step
 * helper. They are then given to the validator, the scan-based simulator, the code generator in
 * its three dialects, the layout routine and the condition-expression parser, and the results are
 * checked. Each test builds its own diagram, mostly from Simple(), and changes fresh copies, so no
 * state passes between tests. The edge cases are Danish keywords, conditions that cannot be read,
 * and graph shapes such as joins, skip branches and loops.
 */
using System.Xml.Linq;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;
using Xunit;

namespace SequenceByRalleLix.Tests;

public class ConditionTests
{
    /// <summary>
    /// Adds a step to the diagram and returns it. With no parent it becomes an initial step at Y
    /// 60. Otherwise it is linked to its parent through SetParents and placed 140 below the
    /// parent's current Y, so a chain s0, s1, s2 lands at 60, 200 and 340. A given action becomes
    /// the step's only item.
    /// </summary>
    private static DiagramElement Step(SequenceDiagram diagram, string text, DiagramElement? parent = null,
        string condition = "", string? action = null, double x = 100)
    {
        var step = new DiagramElement { Kind = ElementKind.Step, Text = text, IsInitial = parent is null, X = x,
            Y = parent is null ? 60 : parent.Y + 140, Condition = condition };
        if (parent is not null) step.SetParents([parent.Id]);
        if (action is not null) step.Items.Add(action);
        diagram.Elements.Add(step);
        return step;
    }

    /// <summary>
    /// Two-step pump sequence used as the baseline. Step 0 is initial and carries N Klar. Step 1
    /// follows on Start, carries N Motor and returns to the start on Stop.
    /// </summary>
    private static SequenceDiagram Simple()
    {
        var diagram = new SequenceDiagram { Name = "Pumpe" };
        diagram.Variables.Add(new PlcVariable { Name = "Start", Kind = VariableKind.Input, Address = "I0.0" });
        diagram.Variables.Add(new PlcVariable { Name = "Stop", Kind = VariableKind.Input, Address = "I0.1" });
        diagram.Variables.Add(new PlcVariable { Name = "Motor", Kind = VariableKind.Output, Address = "Q0.0" });
        diagram.Variables.Add(new PlcVariable { Name = "Klar", Kind = VariableKind.Marker, Address = "M0.0" });
        var s0 = Step(diagram, "0", action: "N Klar");
        var s1 = Step(diagram, "1", s0, "Start", "N Motor");
        // ReturnsToStart with a ReturnCondition closes the loop without giving step 0 a parent, so
        // step 0 starts with no parents in every test that uses Simple.
        s1.ReturnsToStart = true;
        s1.ReturnCondition = "Stop";
        return diagram;
    }

    [Fact]
    public void CheckFindsMissingStartMissingConditionAndUnbracketedMixes()
    {
        // The unchanged diagram raises no issues, so each later assertion can be tied to the
        // single change made just before it.
        Assert.Empty(DiagramValidator.Check(Simple()));

        var noStart = Simple();
        // With the only initial flag cleared, the error is expected to point at step 0 through
        // ElementId.
        noStart.Elements[0].IsInitial = false;
        Assert.Contains(DiagramValidator.Check(noStart), issue => issue.Severity == IssueSeverity.Error
            && issue.Title == "Der er intet initialtrin" && issue.ElementId == noStart.Elements[0].Id);

        var missing = Simple();
        // An empty condition on step 1 is reported under a title that names the step by its Text.
        missing.Elements[1].Condition = "";
        Assert.Contains(DiagramValidator.Check(missing), issue => issue.Title == "Trin 1 mangler en betingelse");

        var mixed = Simple();
        // AND and OR in one expression without brackets are flagged.
        mixed.Elements[1].Condition = "Start OR Stop AND Klar";
        Assert.Contains(DiagramValidator.Check(mixed), issue => issue.Title.Contains("OG og ELLER"));
        // Once the OR group is bracketed, Check returns nothing at all, so the mix was the only
        // issue the condition raised.
        mixed.Elements[1].Condition = "(Start OR Stop) AND Klar";
        Assert.Empty(DiagramValidator.Check(mixed));
    }

    [Fact]
    public void SimulationMovesOnWhenTheConditionHolds()
    {
        var diagram = Simple();
        var simulator = new SequenceSimulator(diagram);
        // A new simulator has only the initial step active, and a scan that changes nothing
        // returns false.
        Assert.Equal([diagram.Elements[0].Id], simulator.ActiveSteps);
        Assert.False(simulator.Scan());

        // Turning Start on makes step 1's condition hold, so the next scan moves on and returns
        // true. Motor, set by step 1's N action, is then the single lit output.
        simulator.SetSwitch("Start", true);
        Assert.True(simulator.Scan());
        Assert.Equal([diagram.Elements[1].Id], simulator.ActiveSteps);
        Assert.Equal("Motor", simulator.LitOutputs().Single().Name);
    }

    [Fact]
    public void SimulationRunsTimersBranchesAndWaitsForAClickOnUnreadableConditions()
    {
        // Builds the following: step 0 starts timer T1 (preset 2 s); step 1 waits for T1 and then
        // splits at once into steps 2 and 3; under step 2 a selection leads to 4 on A or to 5 on
        // IKKE A; step 6 under step 3 has a condition that names no variable.
        var diagram = new SequenceDiagram();
        diagram.Variables.Add(new PlcVariable { Name = "T1", Kind = VariableKind.Timer, Preset = "T#2s" });
        diagram.Variables.Add(new PlcVariable { Name = "A", Kind = VariableKind.Input });
        var s0 = Step(diagram, "0", action: "N T1");
        var split = Step(diagram, "1", s0, "T1");
        split.BranchMode = BranchMode.Simultaneous;
        split.BranchCondition = "TRUE";
        var left = Step(diagram, "2", split, x: 0);
        var right = Step(diagram, "3", split, x: 200);
        var choice = Step(diagram, "4", left, "A");
        var other = Step(diagram, "5", left, "IKKE A", x: 200);
        var manual = Step(diagram, "6", right, "Knap trykket");
        var simulator = new SequenceSimulator(diagram);

        // Scan takes the elapsed time. After the first 1 s the 2 s timer has not run out. After
        // the second 1 s it has, so T1 holds and step 1 becomes the only active step.
        Assert.False(simulator.Scan(TimeSpan.FromSeconds(1)));
        Assert.True(simulator.Scan(TimeSpan.FromSeconds(1)));
        Assert.Equal([split.Id], simulator.ActiveSteps);

        // With BranchCondition TRUE, one scan activates both branches. ActiveSteps has no fixed
        // order, so both sides are sorted before comparing. Step 6's condition cannot be
        // evaluated, so it waits in Pending.
        simulator.Scan();
        Assert.Equal(new[] { left.Id, right.Id }.Order(), simulator.ActiveSteps.Order());
        Assert.Equal(manual.Id, simulator.Pending.Single().StepId);

        // A is off, so only the IKKE A branch fires and step 4 stays inactive.
        simulator.Scan();
        Assert.Contains(other.Id, simulator.ActiveSteps);
        Assert.DoesNotContain(choice.Id, simulator.ActiveSteps);

        // Advance acts as the manual click on a pending step: it takes step 6's transition and
        // returns true.
        Assert.True(simulator.Advance(manual.Id));
        Assert.Contains(manual.Id, simulator.ActiveSteps);

        // T#1d1h30m is 1 day, 1 h and 30 min. Describe folds the day into hours, giving 25 t 30
        // min.
        Assert.Equal("25 t 30 min", TimePreset.Describe(TimePreset.Parse("T#1d1h30m")!.Value));
    }

    [Fact]
    public void CodeIsGeneratedInAllThreeDialects()
    {
        var diagram = Simple();

        // SCL prefixes block variables with #. Motor must appear as exactly one declaration line
        // (the multiline regex counts lines that start with the name and a colon), and Klar must
        // be declared as BOOL.
        var scl = CodeGenerator.Generate(diagram, CodeDialect.SiemensScl).Text;
        Assert.Contains("FUNCTION_BLOCK", scl);
        Assert.Contains("#Start", scl);
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(scl, @"^\s*Motor\s*:", System.Text.RegularExpressions.RegexOptions.Multiline));
        Assert.Matches(@"(?m)^\s*Klar\s*: BOOL;", scl);

        // Plain Structured Text uses the same names without the # prefix.
        var st = CodeGenerator.Generate(diagram, CodeDialect.StructuredText);
        Assert.Contains("Start", st.Text);
        Assert.DoesNotContain("#Start", st.Text);

        // The PLCopen output must parse as XML and hold the two steps of Simple, plus at least one
        // transition and one action.
        var xml = XDocument.Parse(CodeGenerator.Generate(diagram, CodeDialect.PlcOpenXml).Text);
        Assert.Equal(2, xml.Descendants().Count(element => element.Name.LocalName == "step"));
        Assert.Contains(xml.Descendants(), element => element.Name.LocalName == "transition");
        Assert.Contains(xml.Descendants(), element => element.Name.LocalName == "action");

        // "Dør lukket" is not a declared variable, so the condition cannot be translated. Generate
        // still returns, and it reports the problem as a note.
        diagram.Elements[1].Condition = "Start og Dør lukket";
        Assert.Contains(CodeGenerator.Generate(diagram, CodeDialect.SiemensScl).Notes, note => note.Contains("kunne ikke læses"));

        // Second diagram: step 0 splits at once into steps 1 and 2, and step 3 joins both on
        // Faerdig.
        var split = new SequenceDiagram();
        split.Variables.Add(new PlcVariable { Name = "Faerdig", Kind = VariableKind.Input, Address = "I0.2" });
        var s0 = Step(split, "0");
        s0.BranchMode = BranchMode.Simultaneous;
        s0.BranchCondition = "TRUE";
        var left = Step(split, "1", s0, x: 0);
        var right = Step(split, "2", s0, x: 200);
        var join = Step(split, "3", left, "Faerdig");
        // The Step helper linked step 3 only to left. SetParents replaces that with both branches,
        // and JoinMode makes it a simultaneous join.
        join.SetParents([left.Id, right.Id]);
        join.JoinMode = BranchMode.Simultaneous;
        var body = XDocument.Parse(CodeGenerator.Generate(split, CodeDialect.PlcOpenXml).Text)
            .Descendants().Single(element => element.Name.LocalName == "SFC");
        // Maps each SFC body element's localId to its element name, so every reference can be
        // checked by kind. The convergence may connect only to step elements, and Faerdig must
        // appear in exactly one expression.
        var kinds = body.Elements().ToDictionary(element => (string)element.Attribute("localId")!, element => element.Name.LocalName);
        var convergence = body.Elements().Single(element => element.Name.LocalName == "simultaneousConvergence");
        Assert.All(convergence.Descendants().Where(element => element.Name.LocalName == "connection"),
            connection => Assert.Equal("step", kinds[(string)connection.Attribute("refLocalId")!]));
        Assert.Single(body.Descendants(), element => element.Name.LocalName == "expression" && element.Value.Contains("Faerdig"));

        // A skip branch: step 1 of a selection also leads into step 2, which the selection reaches directly.
        var skip = Simple();
        // Step 1 no longer returns to start. Step 2 can be reached both from step 0 directly and
        // after step 1. The generated ST is expected to contain the line that clears Trin_1.
        var first = skip.Elements[1];
        first.ReturnsToStart = false;
        var second = Step(skip, "2", skip.Elements[0], "Stop", x: 300);
        second.SetParents([skip.Elements[0].Id, first.Id]);
        Assert.Contains("Trin_1 := FALSE;", CodeGenerator.Generate(skip, CodeDialect.StructuredText).Text);

        // A link back to the start through the initial step's parents becomes a jump to it.
        skip.Elements[0].SetParents([second.Id]);
        // After the back link, the PLCopen output must still hold three step elements, one per
        // step, plus a jumpStep aimed at Trin_0.
        var loop = XDocument.Parse(CodeGenerator.Generate(skip, CodeDialect.PlcOpenXml).Text);
        Assert.Equal(3, loop.Descendants().Count(element => element.Name.LocalName == "step"));
        Assert.Contains(loop.Descendants(), element => element.Name.LocalName == "jumpStep"
            && (string?)element.Attribute("targetName") == "Trin_0");
    }

    [Fact]
    public void TidyPutsStepsOnTheGridWithChildrenBelowTheirParents()
    {
        // Step 1 is moved off the grid and above its parent, so Arrange has to reposition it.
        var diagram = Simple();
        var child = diagram.Elements[1];
        child.X = 333;
        child.Y = 7;

        StepLayout.Arrange(diagram);

        var parent = diagram.Elements[0];
        // X and Y of every step are expected to be whole multiples of StepLayout.Grid, checked as
        // the sum of both remainders. The child must also sit below the parent's bottom edge.
        Assert.All(diagram.Elements, step => Assert.Equal(0, step.X % StepLayout.Grid + step.Y % StepLayout.Grid));
        Assert.True(child.Y > parent.Y + parent.Height);

        // Two steps that lead into each other and come from no root still get a place.
        var ring = Simple();
        // Step 5 hangs under step 1, and step 6 under step 5. Step 5's parent is then replaced by
        // step 6, leaving a two-step cycle that no walk from the initial step reaches.
        var a = Step(ring, "5", ring.Elements[1]);
        var b = Step(ring, "6", a);
        a.SetParents([b.Id]);
        StepLayout.Arrange(ring);
        Assert.NotEqual((a.X, a.Y), (b.X, b.Y));

        // A join over the outer branches stays clear of the box the middle branch has in its row.
        var fan = Simple();
        // Step 1 fans out into three steps. The middle one has its own child in the next row, and
        // step 6 joins the left and right steps. The test passes only if no two steps end up on
        // the same spot.
        var top = fan.Elements[1];
        var left = Step(fan, "2", top, x: 0);
        var middle = Step(fan, "3", top, x: 200);
        var right = Step(fan, "4", top, x: 400);
        Step(fan, "5", middle);
        var join = Step(fan, "6", left);
        join.SetParents([left.Id, right.Id]);
        StepLayout.Arrange(fan);
        Assert.Equal(fan.Elements.Count, fan.Elements.Select(step => (step.X, step.Y)).Distinct().Count());
    }

    [Fact]
    public void ExpressionRules()
    {
        // Value evaluates with a lookup that is true only for the names passed in on. A null
        // result, meaning unreadable, fails the test, so the true/false asserts below are never
        // comparing null.
        List<string> names = ["Start", "Start2", "B", "C"];
        bool Value(string text, params string[] on) =>
            ConditionExpression.Evaluate(text, names, name => on.Contains(name)) ?? throw new Xunit.Sdk.XunitException("unread: " + text);

        // AND binds tighter than OR. With only Start on, Start OR (B AND C) is true, while the
        // bracketed form is false because C is off.
        Assert.True(Value("Start OR B AND C", "Start"));
        Assert.False(Value("(Start OR B) AND C", "Start"));
        // NOT binds tighter than AND, so NOT B AND C is (NOT B) AND C. Applied to a bracket, NOT
        // negates the whole group.
        Assert.True(Value("NOT B AND C", "C"));
        Assert.False(Value("NOT (B OR C)", "C"));
        // Names and keywords match regardless of case, og, ikke and eller act as AND, NOT and OR,
        // Start2 is read as its own name, and FALSE is a literal.
        Assert.True(Value("start2 og ikke b", "Start2"));
        Assert.False(Value("Start2", "Start"));
        Assert.True(Value("b ELLER FALSE", "B"));

        // A dangling operator, an unclosed bracket, a comparison and an empty string each give
        // null.
        Assert.Null(ConditionExpression.Evaluate("Start AND", names, _ => true));
        Assert.Null(ConditionExpression.Evaluate("(Start", names, _ => true));
        Assert.Null(ConditionExpression.Evaluate("Start > 3", names, _ => true));
        Assert.Null(ConditionExpression.Evaluate("", names, _ => true));

        // ToStructuredText writes keywords and literals in English upper case and passes each name
        // through the formatter. A word not in the list, Dør here, makes the whole result null.
        Assert.Equal("#Start2 AND NOT (#B OR TRUE)",
            ConditionExpression.ToStructuredText("Start2 og ikke (B eller true)", names, name => "#" + name));
        Assert.Null(ConditionExpression.ToStructuredText("Start og Dør", names, name => name));

        // The check returns true even though A is not in names. Only an unbracketed mix of AND and
        // OR counts; repeated AND does not.
        Assert.True(ConditionExpression.MixesAndOrWithoutBrackets("A OR B AND C", names));
        Assert.False(ConditionExpression.MixesAndOrWithoutBrackets("(A OR B) AND C", names));
        Assert.False(ConditionExpression.MixesAndOrWithoutBrackets("A AND B AND C", names));
    }
}
