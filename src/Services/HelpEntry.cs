namespace SequenceByRalleLix.Services;

/// <summary>Et punkt i et hjælpeemne: overskrift og tekst.</summary>
public sealed record HelpEntry(string Title, string Text);
