using System;
using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Visibility from whether a bound collection has anything in it
/// (Collapsed when it does). Used for empty-state hints over lists.
/// </summary>
public sealed class EmptyCollectionToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var empty = value switch
        {
            null => true,
            int n => n == 0,
            string s => string.IsNullOrWhiteSpace(s),
            ICollection c => c.Count == 0,
            _ => false,
        };

        bool invert = string.Equals(parameter as string, "invert", StringComparison.OrdinalIgnoreCase);

        return empty != invert ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
