using System.Text.RegularExpressions;

namespace SequenceByRalleLix.Common;

/// <summary>
/// En handling består af linjer, der hver sætter én boolsk variabel:
/// <c>Navn := TRUE;</c> eller <c>Navn := FALSE;</c>.
/// </summary>
public static class ActionAssignment
{
    private static readonly Regex Pattern = new(
        @"^\s*([^;:]+?)\s*:=\s*(TRUE|FALSE)\s*;?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>Er linjen en sæt-handling? Returnerer variabel og sat værdi.</summary>
    public static (string Variable, bool Value)? Read(string line)
    {
        var m = Pattern.Match(line ?? "");
        return m.Success ? (m.Groups[1].Value, m.Groups[2].Value.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) : null;
    }

    /// <summary>Alle sæt-handlinger i en handling.</summary>
    public static IEnumerable<(string Variable, bool Value)> ReadAll(string action)
    {
        foreach (var line in (action ?? "").Split('\n'))
            if (Read(line.Trim()) is { } assignment) yield return assignment;
    }

    /// <summary>En linje i dens kanoniske form.</summary>
    public static string Write(string name, bool value) =>
        $"{name} := {(value ? "TRUE" : "FALSE")};";
}
