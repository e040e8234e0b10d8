/*
 * Turns the drawing surface into images. Each export picks an area of the surface, copies it onto
 * a white picture and rasterises that at a chosen scale. The thumbnail and PNG paths write that
 * bitmap straight to a file, with the PNG signed with the logo. The PDF path puts it on the first
 * page, adds a page for each block of variables, then lays out every page off screen, rasterises
 * it and places it as a full-page image.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Views;

namespace SequenceByRalleLix.Services;

/// <summary>
/// Billeder af tegnefladen: miniaturen til forsiden, PNG beskåret til indholdet med logoet nederst
/// til højre, og PDF med diagrammet på side 1 og variabellisten på de følgende sider.
/// </summary>
public static class ExportService
{
    /// <summary>
    /// Space added on every side of the drawn content: bounds of 100×50 at (10,10) become a 148×98
    /// area at (-14,-14).
    /// </summary>
    private const double Margin = 24;
    private const double ThumbnailWidth = 480;
    /// <summary>
    /// Every PDF page, and the diagram picture on the first one, is rasterised at three times 96
    /// DPI, that is 288 DPI.
    /// </summary>
    private const double PrintScale = 3;
    private const int VariablesPerPage = 38;

    /// <summary>Den lille PNG som forsidens kort viser.</summary>
    public static void SaveThumbnail(FrameworkElement surface, SequenceDiagram diagram, string path, Rect contentBounds)
    {
        var area = Area(surface, contentBounds);
        // The scale shrinks wide drawings to 480 pixels across and never enlarges narrow ones: an
        // area 960 wide gives 0.5, one 300 wide gives 1.
        WritePng(Render(Picture(surface, area, withLogo: false), area.Size, Math.Min(1, ThumbnailWidth / area.Width)), path);
    }

    public static void ExportPng(FrameworkElement surface, SequenceDiagram diagram, string path, Rect contentBounds, double scale)
    {
        var area = Area(surface, contentBounds);
        WritePng(Render(Picture(surface, area, withLogo: true), area.Size, scale), path);
    }

    public static void ExportPdf(FrameworkElement surface, SequenceDiagram diagram, string path, Rect contentBounds, bool landscape)
    {
        var area = Area(surface, contentBounds);
        var picture = Render(Picture(surface, area, withLogo: false), area.Size, PrintScale);

        // With 80 variables the chunks hold 38, 38 and 4, so pageCount is 4; with no variables
        // only the diagram page is made.
        var chunks = diagram.Variables.Chunk(VariablesPerPage).ToList();
        var pageCount = 1 + chunks.Count;
        var footer = "Sequence by RalleLix " + StartView.AppVersion + " · " + DateTime.Now.ToString("d. MMMM yyyy");

        var pages = new List<Views.PdfPage>
        {
            new(landscape, diagram.Name, diagram.Description, footer, $"Side 1 af {pageCount}")
            {
                PageContent = new Image { Source = picture, Stretch = Stretch.Uniform },
            },
        };
        for (var index = 0; index < chunks.Count; index++)
        {
            var sheet = new VariableSheet();
            sheet.Rows.ItemsSource = chunks[index];
            // Variable pages are always portrait, whatever orientation the first page has.
            pages.Add(new Views.PdfPage(false, diagram.Name + " — variabler", "", footer, $"Side {index + 2} af {pageCount}")
            {
                PageContent = sheet,
            });
        }

        using var document = new PdfDocument();
        document.Info.Title = diagram.Name;
        foreach (var page in pages)
        {
            // The pages are never shown in a window, so layout is run here at each page's own size
            // before it is rendered.
            var size = new Size(page.Width, page.Height);
            page.Measure(size);
            page.Arrange(new Rect(size));
            page.UpdateLayout();

            var pdfPage = document.AddPage();
            pdfPage.Width = XUnit.FromPoint(size.Width);
            pdfPage.Height = XUnit.FromPoint(size.Height);
            using var stream = new MemoryStream();
            // The page is opaque: without the alpha channel the PDF's image stays plain RGB.
            Encode(new FormatConvertedBitmap(Render(page, size, PrintScale), PixelFormats.Bgr24, null, 0), stream);
            stream.Position = 0;
            using var graphics = XGraphics.FromPdfPage(pdfPage);
            graphics.DrawImage(XImage.FromStream(stream), 0, 0, size.Width, size.Height);
        }
        // Nothing is saved to the path until every page has been drawn.
        document.Save(path);
    }

    /// <summary>What is drawn, with a margin; the whole surface when nothing is drawn yet.</summary>
    private static Rect Area(FrameworkElement surface, Rect contentBounds)
    {
        // Bounds under one unit in either direction count as nothing drawn. The fallback is never
        // smaller than 1×1, even before the surface has been laid out.
        if (contentBounds.IsEmpty || contentBounds.Width < 1 || contentBounds.Height < 1)
            return new Rect(0, 0, Math.Max(1, surface.ActualWidth), Math.Max(1, surface.ActualHeight));
        var area = contentBounds;
        area.Inflate(Margin, Margin);
        return area;
    }

    /// <summary>The part of the surface inside <paramref name="area"/>, on white, optionally signed with the logo.</summary>
    private static DrawingVisual Picture(FrameworkElement surface, Rect area, bool withLogo)
    {
        var visual = new DrawingVisual();
        using var context = visual.RenderOpen();
        // The picture starts at (0,0), so the content's offset within the surface drops away.
        var target = new Rect(area.Size);
        // The white ground shows wherever the surface is transparent.
        context.DrawRectangle(Brushes.White, null, target);
        // An absolute viewbox the same size as the target, filled without a change of aspect,
        // copies the area at 1:1.
        context.DrawRectangle(new VisualBrush(surface)
        {
            Viewbox = area,
            ViewboxUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.Fill,
        }, null, target);

        if (withLogo && BrandLogo.BannerAt(96) is { } logo)
        {
            // The logo is at most 24 high and never taller than a quarter of the area. Its width
            // keeps the image's proportions, and it sits 8 in from the bottom-right corner.
            var height = Math.Min(24, area.Height / 4);
            var width = height * logo.PixelWidth / logo.PixelHeight;
            context.DrawImage(logo, new Rect(area.Width - width - 8, area.Height - height - 8, width, height));
        }
        return visual;
    }

    private static RenderTargetBitmap Render(Visual visual, Size size, double scale)
    {
        // Pixels are the size times the scale, rounded up and at least 1, and the DPI rises with
        // the scale so the bitmap keeps the same size in device-independent units: 148×98 at scale
        // 3 gives 444×294 pixels at 288 DPI.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(size.Width * scale)), Math.Max(1, (int)Math.Ceiling(size.Height * scale)),
            96 * scale, 96 * scale, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    private static void Encode(BitmapSource bitmap, Stream stream)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        encoder.Save(stream);
    }

    private static void WritePng(BitmapSource bitmap, string path)
    {
        // The target folder is created first, and File.Create replaces any existing file.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        Encode(bitmap, stream);
    }
}
