/*
 * Maps an IssueSeverity to one of three frozen, shared brushes for one-way bindings; ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using SequenceByRalleLix.Models;
using System.Windows.Data;
using System.Windows.Media;

namespace SequenceByRalleLix.Common;

public sealed class SeverityToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Error = Frozen("#C62828");

    private static readonly SolidColorBrush Warning = Frozen("#B26A00");

    private static readonly SolidColorBrush Hint = Frozen("#5C6B84");

    /// <summary>
    /// Freezing makes each static brush read-only, so one instance can be shared across threads.
    /// </summary>
    private static SolidColorBrush Frozen(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Hint's brush covers Hint itself, any other enum value and any non-severity input, including
    /// null, so a brush always comes back.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IssueSeverity severity
            ? severity switch
            {
                IssueSeverity.Error => Error,
                IssueSeverity.Warning => Warning,
                _ => Hint,
            }
            : Hint;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
