namespace SequenceByRalleLix.Services;

/// <summary>
/// En transition der venter på at en betingelse bliver opfyldt.
/// </summary>
public sealed record PendingTransition(string StepId, string Label, string Condition);
