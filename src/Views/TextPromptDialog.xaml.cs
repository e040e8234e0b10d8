/*
 * Shows a headline, an optional body and one text box. OK sets DialogResult only when the trimmed
 * value passes, and otherwise shows the message and keeps the window open.
 */
using System;
using System.Windows;

namespace SequenceByRalleLix.Views;

/// <summary>
/// Asks for a single piece of text. <see cref="Validate"/> gets the trimmed
/// value and either lets the dialog close or puts its complaint in the red
/// line under the box, which is how a wrong name is refused rather than
/// quietly corrected.
/// </summary>
public partial class TextPromptDialog : ChromelessWindow
{
    /// <summary>Null when the value is acceptable, otherwise a message for the
    /// red line. Ignored when left unset.</summary>
    public Func<string, string?>? Validate { get; set; }

    /// <summary>
    /// Trimmed, so "  A " reaches both Validate and the caller as "A".
    /// </summary>
    public string Value => ValueBox.Text.Trim();

    public TextPromptDialog(string title, string headline, string body,
                            string initialValue = "", string acceptText = "Opret")
    {
        InitializeComponent();
        Title = title;
        HeadlineText.Text = headline;
        BodyText.Text = body;
        BodyText.Visibility = string.IsNullOrWhiteSpace(body) ? Visibility.Collapsed : Visibility.Visible;
        ValueBox.Text = initialValue;
        AcceptButton.Content = acceptText;
        // Focusing and selecting on Loaded means the first keystroke replaces the initial value.
        Loaded += (_, _) => { ValueBox.Focus(); ValueBox.SelectAll(); };
    }

    void OnAccept(object sender, RoutedEventArgs e)
    {
        // An empty or whitespace-only value is refused before Validate runs, so Validate never
        // sees an empty string.
        string? problem = Value.Length == 0 ? "Skriv et navn." : Validate?.Invoke(Value);
        if (problem is not null)
        {
            // The message stays visible until a later attempt replaces it or the dialog closes.
            ErrorText.Text = problem;
            ErrorText.Visibility = Visibility.Visible;
            ValueBox.Focus();
            return;
        }
        // Setting DialogResult closes the dialog.
        DialogResult = true;
    }
}
