/*
 * Maps each of the six VariableKind values to a frozen accent brush through a static dictionary,
 * with gray for null, anything that isn't a kind, or an undefined kind; ConvertBack does nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using SequenceByRalleLix.Models;
using System.Windows.Data;
using System.Windows.Media;

namespace SequenceByRalleLix.Common;

/// <summary>
/// One accent per variable kind, everywhere a variable can appear; gray for anything else.
/// </summary>
public sealed class VariableKindToBrushConverter : IValueConverter
{
    /// <summary>
    /// Freezing makes each brush read-only, so the one static instance can be shared across
    /// threads.
    /// </summary>
    private static SolidColorBrush Freeze(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    private static readonly Dictionary<VariableKind, SolidColorBrush> Brushes = new()
    {
        [VariableKind.Input] = Freeze("#2E7D32"),
        [VariableKind.Output] = Freeze("#C62828"),
        [VariableKind.Timer] = Freeze("#EF6C00"),
        [VariableKind.Marker] = Freeze("#6A1B9A"),
        [VariableKind.Analog] = Freeze("#00838F"),
        [VariableKind.Constant] = Freeze("#455A64"),
    };

    /// <summary>
    /// Media.Brushes is spelled out in full because the static field named Brushes would otherwise
    /// hide the built-in class.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is VariableKind kind && Brushes.TryGetValue(kind, out var brush)
            ? brush
            : System.Windows.Media.Brushes.Gray;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
