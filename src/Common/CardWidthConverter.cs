using System;
using System.Globalization;
using System.Windows.Data;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Card width for a wrapping card grid: the host's width divided into the columns that
/// fit, minus the gap.
/// </summary>
/// <remarks>
/// Floored at 75% of the minimum width (which is also the answer before there is any
/// width at all) and capped at <see cref="Widest"/>, so a few cards on a wide window
/// don't stretch without bound.
/// </remarks>
public sealed class CardWidthConverter : IValueConverter
{
    private const double Gap = 16;
    private const double Widest = 360;

    /// <param name="value">available width — non-double, NaN or below one means "not laid out yet"</param>
    /// <param name="parameter">minimum card width in DIPs; 280 when missing or unparsable</param>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!double.TryParse(parameter as string, NumberStyles.Any, CultureInfo.InvariantCulture, out double minimum))
            minimum = 280;

        if (value is not double width || double.IsNaN(width) || width < 1) return minimum;

        int columns = Math.Max(1, (int)Math.Floor(width / (minimum + Gap)));

        return Math.Clamp(Math.Floor(width / columns) - Gap, minimum * .75, Widest);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
