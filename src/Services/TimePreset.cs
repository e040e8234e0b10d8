using System.Globalization;
using System.Text;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Reads IEC 61131-3 time literals such as 'T#2s', 'T#1m30s' or 'TIME#1d' into durations and
/// describes durations in prose. A number without a unit counts as seconds; an unknown unit
/// gives null.
/// </summary>
public static class TimePreset
{
    public static TimeSpan? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return null;
        }

        var rest = text.Trim();
        if (rest.StartsWith("T#", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest[2..];
        }
        if (rest.StartsWith("TIME#", StringComparison.OrdinalIgnoreCase))
        {
            rest = rest[5..];
        }

        rest = rest.Replace(" ", "");
        if (rest.Length == 0)
        {
            return null;
        }

        double seconds = 0;
        var anyUnit = false;
        var index = 0;

        while (index < rest.Length)
        {
            var start = index;
            while (index < rest.Length && (char.IsDigit(rest[index]) || rest[index] == ',' || rest[index] == '.'))
            {
                index++;
            }

            if (index == start)
            {
                return null; // A unit letter with no number in front of it.
            }

            if (!double.TryParse(rest[start..index].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return null;
            }

            var unitStart = index;
            while (index < rest.Length && char.IsLetter(rest[index]))
            {
                index++;
            }

            var unit = rest[unitStart..index].ToLowerInvariant();
            var part = unit switch
            {
                "sek" or "s" or "" => value,
                "ms" => value / 1000,
                "min" or "m" => value * 60,
                "time" or "timer" or "h" or "t" => value * 3600,
                "dag" or "dage" or "d" => value * 86400,
                _ => double.NaN,
            };

            if (double.IsNaN(part))
            {
                return null; // An identifier, not a time reading.
            }

            seconds += part;
            anyUnit = true;
        }

        return anyUnit && seconds >= 0 ? TimeSpan.FromSeconds(seconds) : null;
    }

    /// <summary>How the duration reads in prose next to a timeout, for example '30 s'.</summary>
    public static string Describe(TimeSpan time)
    {
        if (time.TotalSeconds < 1)
        {
            return $"{time.TotalMilliseconds:0} ms";
        }

        if (time.TotalMinutes < 1)
        {
            return time.TotalSeconds.ToString("0.0", CultureInfo.CurrentCulture) + " s";
        }

        var text = new StringBuilder();
        if (time.TotalHours >= 1)
        {
            text.Append((int)time.TotalHours).Append(" t ");
        }

        if (time.Minutes > 0)
        {
            text.Append(time.Minutes).Append(" min ");
        }

        if (time.Seconds > 0)
        {
            text.Append(time.Seconds).Append(" s");
        }

        return text.ToString().Trim();
    }
}
