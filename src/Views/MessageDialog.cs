/*
 * Shows a modal Danish message box and reports which button closed it. Show fills the headline,
 * body, severity icon and up to three buttons on a new instance. It then blocks in ShowDialog and
 * returns the _answer that the click handlers stored through Finish. Inform and Confirm are thin
 * wrappers that fix the buttons and severity.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SequenceByRalleLix.Views;

/// <summary>
/// Dansk 'Message'-opslag med ikon + overskrift + brødtekst + 1–3 knapper.
/// </summary>
public partial class MessageDialog : ChromelessWindow
{
    /// <summary>
    /// Starts as Cancel, so any way of closing that never reaches Finish is reported as Cancel.
    /// </summary>
    private DialogAnswer _answer = DialogAnswer.Cancel;

    private MessageDialog()
    {
        InitializeComponent();
    }

    /// <summary>Viser en dialog og returnerer hvilken knap der blev brugt.</summary>
    /// <param name="primaryText">Højre, markeret knap — typisk den sikre ("Annullér", "Gem ikke", "OK").</param>
    /// <param name="destructive">Hvis sand, farves den primære knap rød (fx "Slet").</param>
    public static DialogAnswer Show(Window? owner, string title, string headline, string body = "",
        DialogSeverity severity = DialogSeverity.Info, string primaryText = "OK",
        string? secondaryText = null, string? cancelText = null, bool destructive = false)
    {
        var dialog = new MessageDialog
        {
            Title = title,
            Owner = owner is not null && owner.IsLoaded ? owner : null
        };
        if (dialog.Owner is null)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.HeadlineText.Text = headline;
        dialog.BodyText.Text = body;
        // A body of only whitespace collapses the text block, so no empty gap is left below the
        // headline.
        dialog.BodyText.Visibility = string.IsNullOrWhiteSpace(body) ? Visibility.Collapsed : Visibility.Visible;
        dialog.ApplySeverity(severity);

        dialog.PrimaryButton.Content = primaryText;
        if (destructive)
        {
            // Replaces the whole button style with the DangerPrimaryButton resource; FindResource
            // throws if that key cannot be found.
            dialog.PrimaryButton.Style = (Style)dialog.FindResource("DangerPrimaryButton");
        }
        // Secondary and cancel buttons stay collapsed unless a text is given; null hides the
        // button, while an empty string shows a blank one.
        if (secondaryText is not null)
        {
            dialog.SecondaryButton.Content = secondaryText;
            dialog.SecondaryButton.Visibility = Visibility.Visible;
        }
        if (cancelText is not null)
        {
            dialog.CancelButton.Content = cancelText;
            dialog.CancelButton.Visibility = Visibility.Visible;
        }

        // Sikker standardknap: primær. ShowDialog markerer owneren skærmlåst mens dialogen er åben.
        dialog.Loaded += (_, _) => dialog.PrimaryButton.Focus();
        dialog.ShowDialog();
        return dialog._answer;
    }

    /// <summary>Bekvemt informationsopslag med kun OK.</summary>
    public static void Inform(Window? owner, string title, string headline, string body = "",
        DialogSeverity severity = DialogSeverity.Info)
    {
        Show(owner, title, headline, body, severity, "OK");
    }

    /// <summary>Bekvemt ja/nej-spørgsmål. Standard er 'Annullér' som det sikre svar.</summary>
    public static bool Confirm(Window? owner, string title, string headline, string body,
        string primaryText, string cancelText = "Annullér", bool destructive = false)
    {
        // With no secondary text only Primary or Cancel can come back, so true means Primary and
        // closing the window gives false. Destructive also switches the icon to Danger.
        return Show(owner, title, headline, body,
                    destructive ? DialogSeverity.Danger : DialogSeverity.Question,
                    primaryText, cancelText: cancelText, destructive: destructive)
            == DialogAnswer.Primary;
    }

    private void ApplySeverity(DialogSeverity severity)
    {
        // Info and any other value fall through to the default tuple with the 'i' symbol.
        var (circle, glyph, symbol) = severity switch
        {
            DialogSeverity.Question => ("#E8EEFC", "#1E43AE", "?"),
            DialogSeverity.Warning => ("#FFF1DC", "#8A5300", "!"),
            DialogSeverity.Danger => ("#FBE6E6", "#C62828", "!"),
            _ => ("#E8EEFC", "#1E43AE", "i")
        };
        IconCircle.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(circle));
        IconGlyph.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(glyph));
        IconGlyph.Text = symbol;
    }

    private void OnPrimary(object sender, RoutedEventArgs e) => Finish(DialogAnswer.Primary);
    private void OnSecondary(object sender, RoutedEventArgs e) => Finish(DialogAnswer.Secondary);
    private void OnCancel(object sender, RoutedEventArgs e) => Finish(DialogAnswer.Cancel);

    private void Finish(DialogAnswer answer)
    {
        _answer = answer;
        // Setting DialogResult on a modal window closes it, and only Primary maps to true; the
        // full choice reaches callers through _answer, which Show returns.
        DialogResult = answer == DialogAnswer.Primary;
    }

    // Lukning uden valg svarer til Annullér.
    protected override void CloseWithoutResult()
    {
        _answer = DialogAnswer.Cancel;
        base.CloseWithoutResult();
    }
}
