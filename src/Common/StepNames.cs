namespace SequenceByRalleLix.Common;

/// <summary>Comparing the names of steps and variables, and addresses, as the user means them.</summary>
public static class StepNames
{
    /// <summary>The same name: spaces around it and case do not count.</summary>
    public static bool Same(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
}
