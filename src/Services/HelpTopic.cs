using System.Collections.Generic;

namespace SequenceByRalleLix.Services;

/// <summary>Et emne i hjælpen: overskrift, indledning og punkter.</summary>
public sealed record HelpTopic(string Title, string Intro, IReadOnlyList<HelpEntry> Entries);
