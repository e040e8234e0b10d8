/*
 * Composes one A4 page as a WPF visual. The constructor fixes the page size, fills the title,
 * subtitle and footers and inserts the logo, and the caller supplies the middle area through
 * PageContent. Sizes are in points, so a portrait page is 595 by 842.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using SequenceByRalleLix.Common;

namespace SequenceByRalleLix.Views;

/// <summary>
/// En A4-side som WPF-visuel: logo + titel øverst, sideindhold i midten, sidefod nederst.
/// Målene er A4 i punkter (72 pr. tomme).
/// </summary>
public partial class PdfPage : UserControl
{
    public const double A4Width = 595;   // 210 mm ved 72 dpi
    public const double A4Height = 842;  // 297 mm ved 72 dpi

    public PdfPage(bool landscape, string title, string subtitle, string footerLeft, string footerRight)
    {
        InitializeComponent();
        // Landscape swaps the sides, giving a page 842 wide by 595 high.
        Width = landscape ? A4Height : A4Width;
        Height = landscape ? A4Width : A4Height;
        TitleText.Text = title;
        SubtitleText.Text = subtitle;
        SubtitleText.Visibility = string.IsNullOrWhiteSpace(subtitle) ? Visibility.Collapsed : Visibility.Visible;
        FooterLeft.Text = footerLeft;
        FooterRight.Text = footerRight;
        LogoHost.Content = BuildLogo();
    }

    /// <summary>Indholdet på siden.</summary>
    public object? PageContent { set => Body.Content = value; }

    private const double LogoHeight = 26; // bredden følger billedets forhold.

    private static FrameworkElement BuildLogo()
    {
        // With no banner bitmap the logo falls back to the bold text 'Sequence'.
        BitmapSource? banner = BrandLogo.BannerAt(72);
        if (banner is null)
        {
            return new TextBlock { Text = "Sequence", FontSize = 16, FontWeight = FontWeights.Bold };
        }

        // Height is fixed at LogoHeight and Stretch.Uniform keeps the aspect ratio, so a banner
        // twice as wide as it is high ends up 52 by 26.
        var image = new Image
        {
            Source = banner,
            Height = LogoHeight,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Left
        };
        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
        return image;
    }
}
