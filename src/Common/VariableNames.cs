using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Finding and renaming variable names inside free text, matching whole names only and
/// ignoring case.
/// </summary>
public static class VariableNames
{
    /// <summary>Identifiers hold letters, digits, underscore and dot.</summary>
    internal static bool IsNameChar(char character) => char.IsLetterOrDigit(character) || character is '_' or '.';

    /// <summary>
    /// First index of <paramref name="name"/> in <paramref name="text"/> where both ends
    /// are at a word boundary, searching from <paramref name="startAt"/> — or -1.
    /// </summary>
    public static int IndexOfWholeName(string text, string name, int startAt = 0)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(text)) return -1;

        for (int at = startAt; at + name.Length <= text.Length; at++)
        {
            at = text.IndexOf(name, at, StringComparison.CurrentCultureIgnoreCase);
            if (at < 0) return -1;

            bool leftBounded = at == 0 || !IsNameChar(text[at - 1]);
            int end = at + name.Length;
            bool rightBounded = end >= text.Length || !IsNameChar(text[end]);

            if (leftBounded && rightBounded) return at;
        }

        return -1;
    }

    public static bool Contains(string text, string name) => IndexOfWholeName(text, name) >= 0;

    /// <summary>
    /// Which of <paramref name="knownNames"/> occur in <paramref name="text"/> at a word
    /// boundary, each once, in order of first appearance.
    /// </summary>
    /// <remarks>
    /// Longest name first so "Valve1" wins over "Valve" at the same position.
    /// </remarks>
    public static List<string> NamesIn(string text, IEnumerable<string> knownNames)
    {
        var found = new List<string>();
        if (string.IsNullOrEmpty(text)) return found;

        var candidates = knownNames
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .OrderByDescending(name => name.Length)
            .ToList();

        for (int index = 0; index < text.Length;)
        {
            string? match = candidates.FirstOrDefault(name => MatchesAt(text, index, name));
            if (match is null)
            {
                index++;
                continue;
            }

            if (!found.Contains(match, StringComparer.CurrentCultureIgnoreCase)) found.Add(match);
            index += match.Length;
        }

        return found;
    }

    internal static bool MatchesAt(string text, int index, string name)
    {
        if (index + name.Length > text.Length) return false;

        if (!string.Equals(text.Substring(index, name.Length), name, StringComparison.CurrentCultureIgnoreCase))
            return false;

        bool leftBounded = index == 0 || !IsNameChar(text[index - 1]);
        int end = index + name.Length;
        bool rightBounded = end >= text.Length || !IsNameChar(text[end]);

        return leftBounded && rightBounded;
    }

    public static string Replace(string text, string oldName, string newName)
    {
        if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(oldName)) return text;

        var result = new StringBuilder();
        int from = 0;

        while (true)
        {
            int at = IndexOfWholeName(text, oldName, from);
            if (at < 0) break;

            result.Append(text, from, at - from);
            result.Append(newName);
            from = at + oldName.Length;
        }

        if (from == 0) return text;

        result.Append(text, from, text.Length - from);
        return result.ToString();
    }
}
