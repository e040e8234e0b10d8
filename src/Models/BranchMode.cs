namespace SequenceByRalleLix.Models;

public enum BranchMode
{
    /// <summary>Pick exactly one outgoing transition (OR).</summary>
    Alternative,

    /// <summary>Activate every target of the chosen transition (AND).</summary>
    Simultaneous,
}
