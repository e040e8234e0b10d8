using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Reads the condition on a transition as a boolean expression: the known variable names, TRUE and
/// FALSE, brackets, and AND / OR / NOT, also written OG / ELLER / IKKE. NOT binds hardest, then AND,
/// then OR. Text that cannot be read that way gives null, and the caller says so.
/// </summary>
public static class ConditionExpression
{
    private enum Kind { Name, Constant, And, Or, Not, Open, Close, Unknown }

    private readonly record struct Token(Kind Kind, string Text);

    /// <summary>The condition as an IEC expression with each name replaced by <paramref name="rename"/>, or null.</summary>
    public static string? ToStructuredText(string text, IReadOnlyCollection<string> names, Func<string, string> rename)
    {
        var tokens = Tokenize(text, names);
        if (tokens is null || !Parses(tokens)) return null;

        var result = new System.Text.StringBuilder();
        Kind? previous = null;
        foreach (var token in tokens)
        {
            if (previous is not null and not Kind.Open && token.Kind != Kind.Close) result.Append(' ');
            result.Append(token.Kind switch
            {
                Kind.Name => rename(token.Text),
                Kind.Constant => token.Text.ToUpperInvariant(),
                Kind.And => "AND",
                Kind.Or => "OR",
                Kind.Not => "NOT",
                _ => token.Text,
            });
            previous = token.Kind;
        }
        return result.ToString();
    }

    /// <summary>The value of the condition, each name's from <paramref name="isOn"/>; null when it cannot be read.</summary>
    public static bool? Evaluate(string? condition, List<string> names, Func<string, bool> isOn)
    {
        var tokens = Tokenize(condition ?? "", names);
        if (tokens is null || tokens.Count == 0) return null;
        var parser = new Parser(tokens, isOn);
        var value = parser.Or();
        return value is not null && parser.AtEnd ? value : null;
    }

    /// <summary>True when AND and OR stand side by side within the same brackets, as in "A OR B AND C".</summary>
    public static bool MixesAndOrWithoutBrackets(string condition, List<string> names)
    {
        var tokens = Tokenize(condition, names, lenient: true)!;
        var levels = new Stack<(bool And, bool Or)>();
        levels.Push((false, false));
        foreach (var token in tokens)
        {
            switch (token.Kind)
            {
                case Kind.Open: levels.Push((false, false)); break;
                case Kind.Close: if (levels.Count > 1) levels.Pop(); break;
                case Kind.And or Kind.Or:
                    var level = levels.Pop();
                    level = token.Kind == Kind.And ? level with { And = true } : level with { Or = true };
                    if (level.And && level.Or) return true;
                    levels.Push(level);
                    break;
            }
        }
        return false;
    }

    private static bool Parses(List<Token> tokens)
    {
        if (tokens.Count == 0) return false;
        var parser = new Parser(tokens, _ => false);
        return parser.Or() is not null && parser.AtEnd;
    }

    /// <summary>
    /// Splits the text into tokens. Known names are tried first at each place, longest first and as
    /// whole names; an unknown word gives null, or an operand when <paramref name="lenient"/>.
    /// </summary>
    private static List<Token>? Tokenize(string text, IEnumerable<string> names, bool lenient = false)
    {
        var candidates = names.Where(name => !string.IsNullOrWhiteSpace(name))
            .OrderByDescending(name => name.Length).ToList();
        var tokens = new List<Token>();
        for (int index = 0; index < text.Length;)
        {
            char character = text[index];
            if (char.IsWhiteSpace(character)) { index++; continue; }
            if (character is '(' or ')')
            {
                tokens.Add(new Token(character == '(' ? Kind.Open : Kind.Close, character.ToString()));
                index++;
                continue;
            }

            string? name = candidates.FirstOrDefault(candidate => VariableNames.MatchesAt(text, index, candidate));
            if (name is not null)
            {
                tokens.Add(new Token(Kind.Name, name));
                index += name.Length;
                continue;
            }

            int end = index;
            while (end < text.Length && VariableNames.IsNameChar(text[end])) end++;
            if (end == index) end++;
            string word = text[index..end];
            var kind = word.ToUpperInvariant() switch
            {
                "AND" or "OG" => Kind.And,
                "OR" or "ELLER" => Kind.Or,
                "NOT" or "IKKE" => Kind.Not,
                "TRUE" or "FALSE" => Kind.Constant,
                _ => Kind.Unknown,
            };
            if (kind == Kind.Unknown && !lenient) return null;
            tokens.Add(new Token(kind, word));
            index = end;
        }
        return tokens;
    }

    /// <summary>Recursive descent over the tokens: or := and {OR and}, and := not {AND not}, not := NOT not | operand.</summary>
    private sealed class Parser(List<Token> tokens, Func<string, bool> isOn)
    {
        private int _at;

        public bool AtEnd => _at == tokens.Count;

        private bool Take(Kind kind)
        {
            if (_at < tokens.Count && tokens[_at].Kind == kind) { _at++; return true; }
            return false;
        }

        public bool? Or()
        {
            var value = And();
            while (value is not null && Take(Kind.Or))
                value = And() is { } right ? value.Value | right : null;
            return value;
        }

        private bool? And()
        {
            var value = Not();
            while (value is not null && Take(Kind.And))
                value = Not() is { } right ? value.Value & right : null;
            return value;
        }

        private bool? Not()
        {
            if (Take(Kind.Not)) return !Not();
            if (Take(Kind.Open))
            {
                var inner = Or();
                return inner is not null && Take(Kind.Close) ? inner : null;
            }
            if (_at >= tokens.Count) return null;
            var token = tokens[_at];
            if (token.Kind == Kind.Name) { _at++; return isOn(token.Text); }
            if (token.Kind == Kind.Constant) { _at++; return token.Text.Equals("TRUE", StringComparison.OrdinalIgnoreCase); }
            return null;
        }
    }
}
