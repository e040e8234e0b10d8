using System;
using SequenceByRalleLix.Models;

namespace SequenceByRalleLix.Common;

/// <summary>
/// One action attached to a step: an action name plus the qualifier that says what
/// happens to it while the step is on.
/// </summary>
/// <remarks>
/// Unrecognised prefixes are kept as part of the name rather than dropped — see <see cref="Parse"/>.
/// </remarks>
public readonly record struct StepAction(string Qualifier, string Name)
{
    public const string Default = "N";

    /// <summary>The qualifiers <see cref="Parse"/> recognises as a line's first word.</summary>
    public static readonly string[] Known = ["N", "S", "R", "P"];

    public static string Describe(string qualifier) => qualifier switch
    {
        "N" => "mens trinnet er aktivt",
        "S" => "sæt — bliver stående bagefter",
        "R" => "nulstil — slukker igen",
        "P" => "puls — én programcyklus",
        _ => "",
    };

    /// <summary>
    /// The recognised prefix, or <see cref="Default"/> with the whole line as the name — an
    /// unknown first word is more likely a plain action than a mistyped qualifier.
    /// </summary>
    public static StepAction Parse(string line)
    {
        string text = (line ?? "").Trim();
        if (text.Length == 0) return new(Default, "");

        int space = text.IndexOf(' ');
        if (space <= 0) return new(Default, text);

        string head = text[..space];
        string rest = text[(space + 1)..].Trim();

        if (rest.Length == 0) return new(Default, text);                            // one word only: the qualifier IS the name
        if (Array.IndexOf(Known, head) < 0) return new(Default, text);             // not recognised: surfaced, not dropped, not invented

        return new(head, rest);
    }

    /// <summary>The name alone, for the box's text binding.</summary>
    public static string NameOf(string line) => Parse(line).Name;

    public static string QualifierOf(string line) => Parse(line).Qualifier;

    /// <summary>
    /// "" for an action without a name; otherwise the qualifier and the name separated by
    /// a space.
    /// </summary>
    public string ToLine() => Name.Length == 0 ? "" : $"{Qualifier} {Name}";

    /// <summary>
    /// One attached line in stored form.
    /// </summary>
    public static string Line(string qualifier, string name) => new StepAction(qualifier, name).ToLine();
}
