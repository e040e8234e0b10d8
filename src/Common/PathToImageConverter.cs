using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace SequenceByRalleLix.Common;

/// <summary>
/// A library entry's custom icon: an image file on disk, bound
/// through <see cref="Icon.SourceProperty"/>.
/// </summary>
/// <remarks>
/// A missing file or one that won't decode yields null — the entry then falls back to its
/// built-in glyph rather than failing.
/// </remarks>
public sealed class PathToImageConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string path || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad;       // the file may be replaced while the app runs
            image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
            image.UriSource = new Uri(path);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            // Undecodable (corrupt, unsupported): fall through to the built-in glyph.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
