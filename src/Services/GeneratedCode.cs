using System.Collections.Generic;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Services;

/// <param name="Text">The file content.</param>
/// <param name="Notes">Things the generator had to guess or skip.</param>
public sealed record GeneratedCode(string Text, IReadOnlyList<string> Notes)
{
    /// <summary>Suffix to give the file when saving it.</summary>
    public string FileExtension { get; init; } = ".st";
}
