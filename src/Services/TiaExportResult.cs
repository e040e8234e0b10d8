namespace SequenceByRalleLix.Services;

/// <summary>
/// The result of an export: how many steps were exported, the names that were skipped and
/// the ones that had to be adjusted.
/// </summary>
public sealed record TiaExportResult(int Exported, IReadOnlyList<string> Skipped, IReadOnlyList<string> Adjusted);
