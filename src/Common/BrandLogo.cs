using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SequenceByRalleLix.Common;

/// <summary>
/// Brand mark: the banner lockup, the square mark and a drawn wordmark fallback.
/// </summary>
/// <remarks>
/// The bitmaps carry transparent margins, and WPF images centre their content, so the
/// empty space would push the mark away from where it is docked. Each picture is
/// therefore trimmed to the pixels it actually draws and sized by that content.
/// </remarks>
public static class BrandLogo
{
    private const string Resource = "pack://application:,,,/SequenceByRalleLix;component/";
    /// <summary>Enough to measure where the ink lies.</summary>
    private const int ProbeHeight = 200;

    /// <summary>Anti-aliasing leaves faint ink on the crop edge.</summary>
    private const byte AlphaThreshold = 40;

    private static readonly string[] BannerPaths =
    [
        Resource + "Assets/logo-banner.png",
        Resource + "Assets/logo.png",
    ];
    private static readonly string[] MarkPaths =
    [
        Resource + "Assets/logo-mark.png",
        Resource + "Assets/logo-ikon.png",
    ];

    /// <summary>
    /// The banner as a sized, vertically-centred picture, or the drawn wordmark when
    /// no banner asset is available.
    /// </summary>
    public static FrameworkElement CreateBanner(double height = 44)
    {
        if (!Exists(BannerPaths)) return CreateWordmark(height);

        return new ScaledLogo(BannerPaths, height, HorizontalAlignment.Left);
    }

    /// <summary>
    /// The square mark on its own, centred, or null when no mark asset is available.
    /// </summary>
    public static FrameworkElement? CreateMark(double height = 28)
    {
        if (!Exists(MarkPaths)) return null;

        return new ScaledLogo(MarkPaths, height, HorizontalAlignment.Center);
    }

    /// <summary>
    /// The mark alone, for the window icon; falls back to the banner.
    /// </summary>
    public static ImageSource? Mark =>
        LoadTrimmed(MarkPaths, 256) ?? LoadTrimmed(BannerPaths, 256);

    /// <summary>
    /// The whole banner, trimmed and scaled to an exact height
    /// in device pixels, for raster export.
    /// </summary>
    public static BitmapSource? BannerAt(int pixelHeight) =>
        LoadTrimmed(BannerPaths, pixelHeight);

    /// <summary>
    /// The alpha channel says where the ink lies. Load a probe to read that box, then
    /// load once more at the scale that makes the box the requested height, and crop.
    /// </summary>
    private static BitmapSource? LoadTrimmed(string[] paths, int contentHeight)
    {
        var probe = LoadFirst(paths, decodeHeight: ProbeHeight);
        if (probe is null) return null;

        var ink = OpaqueBounds(probe);
        if (ink.IsEmpty) return LoadFirst(paths, contentHeight);

        double scale = ink.Height / (double)probe.PixelHeight;
        int decode = (int)Math.Ceiling(contentHeight / scale);

        var full = LoadFirst(paths, decodeHeight: decode);
        if (full is null) return null;

        // X and Y shrink by different factors on a non-square
        // decode target; map through each axis's own ratio.
        double kx = full.PixelWidth / (double)probe.PixelWidth;
        double ky = full.PixelHeight / (double)probe.PixelHeight;

        int x = Math.Clamp((int)Math.Floor(ink.X * kx), 0, full.PixelWidth - 1);
        int y = Math.Clamp((int)Math.Floor(ink.Y * ky), 0, full.PixelHeight - 1);
        int w = Math.Clamp((int)Math.Ceiling(ink.Width * kx), 1, full.PixelWidth - x);
        int h = Math.Clamp((int)Math.Ceiling(ink.Height * ky), 1, full.PixelHeight - y);

        var crop = new CroppedBitmap(full, new Int32Rect(x, y, w, h));
        crop.Freeze();
        return crop;
    }

    /// <summary>
    /// Bounding box of the visible pixels, as a rect in the
    /// image's own pixel grid, or <see cref="Int32Rect.Empty"/>
    /// when there are none.
    /// </summary>
    private static Int32Rect OpaqueBounds(BitmapSource source)
    {
        // Read every format through one 32bpp layout.
        var bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);

        int width = bgra.PixelWidth;
        int height = bgra.PixelHeight;
        int stride = width * 4;
        var pixels = new byte[stride * height];
        bgra.CopyPixels(pixels, stride, 0);

        int left = width, top = height, right = -1, bottom = -1;
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                if (pixels[row + x * 4 + 3] < AlphaThreshold) continue;

                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        }

        return right < 0
            ? Int32Rect.Empty
            : new Int32Rect(left, top, right - left + 1, bottom - top + 1);
    }

    private static bool Exists(IEnumerable<string> paths) =>
        paths.Any(path =>
        {
            try { return Application.GetResourceStream(new Uri(path, UriKind.Absolute)) is not null; }
            catch { return false; }
        });

    private static BitmapImage? LoadFirst(IEnumerable<string> paths, int decodeHeight)
    {
        foreach (var path in paths)
        {
            try
            {
                var stream = Application.GetResourceStream(new Uri(path, UriKind.Absolute))?.Stream;
                if (stream is null) continue;

                using (stream)
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.DecodePixelHeight = decodeHeight;
                    image.StreamSource = stream;
                    image.EndInit();
                    image.Freeze();
                    return image;
                }
            }
            catch
            {
                // A missing or truncated asset falls through to the
                // next candidate rather than taking the dock down.
            }
        }

        return null;
    }

    /// <summary>
    /// The logo with its transparency cropped off, redrawn when the window moves to a
    /// different DPI.
    ///
    /// Decoded at the pixel size of the screen, so it is never scaled up from a 96 DPI
    /// bitmap. It is only re-decoded when the device height actually changes.
    /// </summary>
    private sealed class ScaledLogo : Image
    {
        private readonly string[] _paths;
        private int _decodedHeight;

        public ScaledLogo(string[] paths, double height, HorizontalAlignment alignment)
        {
            _paths = paths;
            Height = height;
            Stretch = Stretch.Uniform;
            HorizontalAlignment = alignment;
            VerticalAlignment = VerticalAlignment.Center;
            UseLayoutRounding = true;
            RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

            Loaded += (_, _) => Reload();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            Reload();
        }

        private void Reload()
        {
            double dpi = VisualTreeHelper.GetDpi(this).DpiScaleY;
            int device = (int)Math.Round(Height * dpi);
            if (device <= 0 || device == _decodedHeight) return;

            var source = BrandLogo.LoadTrimmed(_paths, device);
            if (source is null) return;

            _decodedHeight = device;
            Source = source;
        }
    }

    /// <summary>
    /// Drawn rather than shipped: the name and tagline as text, used when no banner asset
    /// can be loaded.
    /// </summary>
    private static FrameworkElement CreateWordmark(double height)
    {
        var ink = (Brush)Application.Current.Resources["TextPrimaryBrush"];

        var name = new TextBlock
        {
            Text = "Sequence",
            FontSize = height * .62,
            FontWeight = FontWeights.Bold,
            Foreground = ink,
            LineHeight = height * .68,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
        };

        var tagline = new TextBlock
        {
            Text = "POWERED BY RALLELIX",
            FontSize = Math.Max(7, height * .16),
            FontWeight = FontWeights.SemiBold,
            Foreground = ink,
            Opacity = .55,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 1, 2, 0),
        };

        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(name);
        panel.Children.Add(tagline);
        return panel;
    }
}
