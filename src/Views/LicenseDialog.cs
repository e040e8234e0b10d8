/*
 * Drives a licence window whose visible panels and buttons follow the licence state, and records
 * in MayContinue whether the caller should let the program start. The constructor shows either the
 * first-use welcome or a given LicenseState through Show. Every later path reuses Show after a
 * trial request or key activation returns. Key entry passes a paste filter, then a TextChanged
 * handler that regroups the characters with dashes and refreshes the hint and the Activate button.
 * Trial requests, activation and removal go to the shared LicenseManager, and each closing handler
 * sets MayContinue before DialogResult, which ends the modal dialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix.Views
{
    public partial class LicenseDialog : ChromelessWindow
    {
        /// <summary>
        /// Shared licence service; the dialog calls it but never replaces it.
        /// </summary>
        private readonly LicenseManager _licenses;
        private readonly bool _fetchTrial;
        /// <summary>
        /// KeyDigits and GroupSize give five groups of four; a cleaned key longer than
        /// LegacyKeyLength (32) is not reformatted at all.
        /// </summary>
        private const int KeyDigits = 20, GroupSize = 4, LegacyKeyLength = 32;
        /// <summary>
        /// True only while FormatKeyBox writes KeyBox.Text, because that write raises TextChanged
        /// again at once; without it OnKeyChanged would re-enter formatting and the message update.
        /// </summary>
        private bool _formattingKey;

        /// <summary>
        /// True when the program may run.
        /// </summary>
        public bool MayContinue { get; private set; }

        public LicenseDialog(LicenseManager licenses, LicenseState state, bool fetchTrial = false)
        {
            // Must run first so the named XAML elements exist before ShowWelcome or Show set them.
            InitializeComponent();
            _licenses = licenses;
            _fetchTrial = fetchTrial;
            LogoHost.Content = BrandLogo.CreateBanner(30);

            if (fetchTrial)
                ShowWelcome();
            else
                Show(state);

            // Focus waits for Loaded so it lands once the window is on screen, and only when the
            // chosen screen left the key panel visible.
            Loaded += (_, _) =>
            {
                if (KeyPanel.Visibility == Visibility.Visible)
                    KeyBox.Focus();
            };
        }

        /// <summary>
        /// First use: offer a trial, or licence key if the organisation bought one.
        /// </summary>
        private void ShowWelcome()
        {
            // Nothing is usable until a trial is granted or a key is activated, so closing from
            // this screen reports false.
            MayContinue = false;
            HeadlineText.Text = "Velkommen til Sequence by RalleLix";
            BodyText.Text = "Prøv programmet i 14 dage med alle funktioner. Der er ingen betaling og ingen binding.";
            CountPanel.Visibility = Visibility.Collapsed;
            KeyPanel.Visibility = Visibility.Collapsed;
            LicensedPanel.Visibility = Visibility.Collapsed;
            ContinueButton.Visibility = Visibility.Collapsed;
            ActivateButton.Visibility = Visibility.Collapsed;
            RemoveButton.Visibility = Visibility.Collapsed;
            QuitButton.Visibility = Visibility.Collapsed;
            HaveKeyButton.Visibility = Visibility.Visible;
            TrialButton.Visibility = Visibility.Visible;
        }

        private void OnHaveKey(object sender, RoutedEventArgs e)
        {
            // Key entry opens without leaving the welcome screen; TrialButton stays, so the trial
            // is still a choice, and ActivateButton stays disabled until UpdateKeyMessage enables
            // it.
            KeyPanel.Visibility = Visibility.Visible;
            ActivateButton.Visibility = Visibility.Visible;
            HaveKeyButton.Visibility = Visibility.Collapsed;
            KeyBox.Focus();
        }

        private async void OnActivateTrial(object sender, RoutedEventArgs e)
        {
            // Both choices are disabled so a second click cannot start a parallel request; they
            // are enabled again after success and after failure.
            TrialButton.IsEnabled = false;
            HaveKeyButton.IsEnabled = false;
            HeadlineText.Text = "Aktiverer din prøveperiode";
            BodyText.Text = "Programmet kontakter licensserveren. Det tager et øjeblik.";

            LicenseManager.TrialRequest request;
            try
            {
                request = await _licenses.EnsureTrialAsync();
            }
            catch (Exception ex)
            {
                // Any exception becomes a refused request carrying the currently evaluated state,
                // so the failure branch below treats it like a refusal.
                request = new LicenseManager.TrialRequest(false,
                    "Prøveperioden kunne ikke hentes: " + ex.Message, _licenses.Evaluate());
            }

            HaveKeyButton.IsEnabled = true;
            TrialButton.IsEnabled = true;

            if (request.Granted)
            {
                // Use the window they are looking at; do not reopen.
                TrialButton.Visibility = Visibility.Collapsed;
                HaveKeyButton.Visibility = Visibility.Collapsed;
                // ShowWelcome collapsed ContinueButton and ActivateButton, and the trial branch of
                // Show does not touch them, so they are made visible here.
                ContinueButton.Visibility = Visibility.Visible;
                ActivateButton.Visibility = Visibility.Visible;
                Show(request.State);
                return;
            }

            // Show runs before the overrides below because it collapses TrialButton and
            // HaveKeyButton and writes the headline; the overrides then offer retry, key entry and
            // Quit.
            Show(request.State);
            ActivateButton.Visibility = Visibility.Visible;
            KeyPanel.Visibility = Visibility.Visible;
            HaveKeyButton.Visibility = Visibility.Collapsed;
            HeadlineText.Text = "Prøveperioden kunne ikke aktiveres";
            // An empty message keeps the body text that Show wrote for the state.
            if (request.Message.Length > 0)
                BodyText.Text = request.Message;
            // The same handler serves the retry.
            TrialButton.Content = "Prøv igen";
            TrialButton.Visibility = Visibility.Visible;
            QuitButton.Visibility = Visibility.Visible;
            KeyBox.Focus();
        }

        private void Show(LicenseState state)
        {
            // Each call resets MayContinue from the state being shown.
            MayContinue = state.IsUsable;
            // Hidden for every status; only the Licensed branch shows RemoveButton again.
            TrialButton.Visibility = Visibility.Collapsed;
            HaveKeyButton.Visibility = Visibility.Collapsed;
            RemoveButton.Visibility = Visibility.Collapsed;

            // Each branch sets only the controls it cares about, so the rest keep their earlier
            // visibility; the trial branch leaves ContinueButton and ActivateButton as they were.
            switch (state.Status)
            {
                case LicenseStatus.Licensed:
                    HeadlineText.Text = "Programmet er licenseret";
                    BodyText.Text = "Tak fordi I bruger Sequence by RalleLix.";
                    CountPanel.Visibility = Visibility.Collapsed;
                    KeyPanel.Visibility = Visibility.Collapsed;
                    LicensedPanel.Visibility = Visibility.Visible;
                    // A Licensed state is expected to carry a License; the null-forgiving operator
                    // assumes it.
                    LicenseeText.Text = state.License!.Licensee;
                    // Empty labels are dropped so no stray separators appear: type "A", expiry "B"
                    // and an empty seat label give "A · B".
                    LicenseDetail.Text = string.Join(" · ", new[]
                        { state.License.TypeLabel, state.License.ExpiryLabel, state.License.SeatLabel }
                        .Where(part => part.Length > 0));
                    ContinueButton.Content = "Luk";
                    ContinueButton.Visibility = Visibility.Visible;
                    ActivateButton.Visibility = Visibility.Collapsed;
                    QuitButton.Visibility = Visibility.Collapsed;
                    RemoveButton.Visibility = Visibility.Visible;
                    break;

                case LicenseStatus.Trial:
                    HeadlineText.Text = "Din prøveperiode er klar";
                    BodyText.Text = "Alle funktioner er med — også kodegenerering og eksport. "
                        + "Når perioden er udløbet, skal der en licensnøgle til for at åbne programmet igen.";
                    CountPanel.Visibility = Visibility.Visible;
                    KeyPanel.Visibility = Visibility.Visible;
                    LicensedPanel.Visibility = Visibility.Collapsed;
                    QuitButton.Visibility = Visibility.Collapsed;
                    ContinueButton.Content = "Kom i gang";
                    DaysText.Text = state.TrialDaysLeft.ToString();
                    // The singular label is used only for exactly 1, so 0 reads as plural.
                    DaysLabel.Text = state.TrialDaysLeft == 1 ? "dag tilbage" : "dage tilbage";
                    DaysDetail.Text = "Antallet står nederst på forsiden. Klik på det for at indsætte en nøgle.";
                    break;

                // Any status other than Licensed or Trial leaves only key entry or Quit.
                default:
                    HeadlineText.Text = "Der er ingen gyldig licens";
                    BodyText.Text = "Indsæt en licensnøgle for at bruge programmet. Dine diagrammer er urørte og ligger klar.";
                    CountPanel.Visibility = Visibility.Collapsed;
                    KeyPanel.Visibility = Visibility.Visible;
                    LicensedPanel.Visibility = Visibility.Collapsed;
                    ContinueButton.Visibility = Visibility.Collapsed;
                    QuitButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Pasted keys may carry line breaks; normalise them to spaces before TextChanged runs.
        /// </summary>
        private void OnKeyPasting(object sender, DataObjectPastingEventArgs e)
        {
            // The second argument allows converted formats, so text offered in another text format
            // also counts.
            if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText, true))
                return;

            var raw = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string ?? "";
            // "\r\n" is replaced first so each pair becomes one space, not two; the result is then
            // trimmed.
            var replaced = raw
                .Replace("\r\n", " ")
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();

            // Unchanged text keeps the original data object, so the paste goes ahead as usual.
            if (replaced == raw)
                return;

            // The replacement data object makes the TextBox insert the cleaned text, which then
            // passes through OnKeyChanged.
            var clipboard = new DataObject();
            clipboard.SetData(DataFormats.UnicodeText, replaced);
            e.DataObject = clipboard;
        }

        /// <summary>
        /// Keep the caret by counting alphanumerics before it, not by remembering the old
        /// index. The formatter inserts and removes dashes, so the caret must follow the
        /// license characters the customer is typing.
        /// </summary>
        private void OnKeyChanged(object sender, TextChangedEventArgs e)
        {
            if (_formattingKey)
                return;
            // Formatting runs first so UpdateKeyMessage verifies the dashed text the box now
            // shows.
            FormatKeyBox();
            UpdateKeyMessage();
        }

        /// <summary>
        /// Show the key as "XXXX-XXXX-XXXX-XXXX-XXXX" while they type, keeping the caret.
        /// Twenty characters in groups of four. Text longer than a legacy key is left as typed.
        /// </summary>
        private void FormatKeyBox()
        {
            // Dashes, spaces and punctuation are dropped; only letters and digits count toward the
            // twenty.
            var clean = new string(KeyBox.Text.Where(char.IsLetterOrDigit).ToArray());
            // A string longer than 32 characters is left as typed: neither trimmed nor grouped.
            if (clean.Length > LegacyKeyLength)
                return;
            // From 21 to 32 characters the end is cut off, so typing past the twentieth character
            // has no effect.
            if (clean.Length > KeyDigits)
                clean = clean[..KeyDigits];

            var groups = new System.Collections.Generic.List<string>();
            for (var index = 0; index < clean.Length; index += GroupSize)
                groups.Add(clean.Substring(index, Math.Min(GroupSize, clean.Length - index)));

            var formatted = string.Join('-', groups);
            // Already formatted text stops here, which also ends the TextChanged cycle.
            if (formatted == KeyBox.Text)
                return;

            // Counted in the old text before it is replaced: typing "1" after "ABCD" leaves
            // "ABCD1" with the caret at 5, five characters before it; the new text is "ABCD-1" and
            // CaretAfter returns 6, just after the "1".
            var caretDigits = KeyBox.Text[..KeyBox.SelectionStart].Count(char.IsLetterOrDigit);
            _formattingKey = true;
            KeyBox.Text = formatted;
            KeyBox.SelectionStart = CaretAfter(formatted, caretDigits);
            KeyBox.SelectionLength = 0;
            _formattingKey = false;
        }

        /// <summary>
        /// Returns the index just after the digits-th letter or digit, 0 for none, and text.Length
        /// when the text has fewer.
        /// </summary>
        private static int CaretAfter(string text, int digits)
        {
            if (digits <= 0)
                return 0;
            var seen = 0;
            for (var index = 0; index < text.Length; index++)
            {
                if (char.IsLetterOrDigit(text[index]))
                    seen++;
                if (seen == digits)
                    return index + 1;
            }
            return text.Length;
        }

        /// <summary>
        /// Offer activation as soon as a complete key is typed, and say what is missing
        /// or wrong with the key.
        /// </summary>
        private void UpdateKeyMessage()
        {
            var typed = KeyBox.Text.Trim();
            if (typed.Length == 0)
            {
                KeyMessage.Visibility = Visibility.Collapsed;
                ActivateButton.IsEnabled = false;
                return;
            }

            // A null result means the key could not be read locally; otherwise it carries licensee
            // and expiry.
            var info = LicenseKey.Verify(typed);
            if (info is null)
            {
                var typedDigits = typed.Count(char.IsLetterOrDigit);
                var digitsReady = typedDigits == KeyDigits;
                // An unreadable key may still be sent when it has all twenty characters and
                // LicenseApi.IsConfigured, since the server then decides.
                ActivateButton.IsEnabled = LicenseApi.IsConfigured && digitsReady;
                // Without a configured API an unreadable key can never be activated, so it is
                // reported as invalid.
                if (!LicenseApi.IsConfigured)
                {
                    KeyMessage.Visibility = Visibility.Visible;
                    KeyMessage.Text = "Nøglen er ikke gyldig. Kontrollér at hele nøglen er kommet med.";
                    KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                }
                else if (typedDigits < KeyDigits)
                {
                    // Example: 17 characters typed gives 3 missing; exactly one missing uses the
                    // singular sentence.
                    var missing = KeyDigits - typedDigits;
                    KeyMessage.Visibility = Visibility.Visible;
                    KeyMessage.Text = missing == 1
                        ? "Der mangler ét tegn."
                        : $"Der mangler {missing} tegn.";
                    KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                }
                else
                {
                    // Full length but unreadable locally: no message, and the button stays enabled
                    // for the server check.
                    KeyMessage.Visibility = Visibility.Collapsed;
                }
                return;
            }

            KeyMessage.Visibility = Visibility.Visible;
            if (info.IsExpired)
            {
                // ExpiresUtc is assumed set whenever IsExpired is true; it is shown as a local
                // date.
                KeyMessage.Text = $"Nøglen udløb {info.ExpiresUtc!.Value.ToLocalTime():d. MMMM yyyy}. "
                    + "Kontakt RalleLix for en ny.";
                KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                // An expired key is never sent for activation.
                ActivateButton.IsEnabled = false;
            }
            else
            {
                KeyMessage.Text = $"{info.TypeLabel} til {info.Licensee} · {info.ExpiryLabel}";
                KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");
                ActivateButton.IsEnabled = true;
            }
        }

        private async void OnActivate(object sender, RoutedEventArgs e)
        {
            // Trimmed the same way UpdateKeyMessage trims before verifying.
            var key = KeyBox.Text.Trim();
            // Input is locked so the key cannot change or be sent twice during the call; KeyBox is
            // enabled again on every outcome.
            ActivateButton.IsEnabled = false;
            KeyBox.IsEnabled = false;
            KeyMessage.Visibility = Visibility.Visible;
            KeyMessage.Text = "Kontrollerer nøglen …";
            KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource("TextSecondaryBrush");

            LicenseManager.ActivationResult result;
            try
            {
                result = await _licenses.ActivateAsync(key);
            }
            catch (Exception ex)
            {
                // An exception becomes an unsuccessful result and shows in KeyMessage like any
                // refusal.
                result = new LicenseManager.ActivationResult(false,
                    "Nøglen kunne ikke kontrolleres: " + ex.Message, null);
            }

            KeyBox.IsEnabled = true;
            if (!result.Success)
            {
                KeyMessage.Text = result.Message;
                KeyMessage.Foreground = (System.Windows.Media.Brush)FindResource("DangerBrush");
                // The button comes back only after failure; success closes the dialog.
                ActivateButton.IsEnabled = true;
                return;
            }

            // A successful result is expected to carry the License.
            var license = result.License!;
            // The same empty-part filtering as the Licensed summary, one part per line.
            MessageDialog.Inform(this, "Licens", "Programmet er aktiveret",
                string.Join("\n", new[]
                    {
                        license.TypeLabel + " til " + license.Licensee + ".",
                        license.ExpiryLabel + ".",
                        license.SeatLabel,
                    }
                    .Where(line => line.Length > 0)),
                DialogSeverity.Info);

            MayContinue = true;
            // Setting DialogResult closes the modal window, so MayContinue is set first for the
            // caller to read.
            DialogResult = true;
        }

        private void OnRemoveLicense(object sender, RoutedEventArgs e)
        {
            var confirmed = MessageDialog.Confirm(this, "Fjern licens", "Fjern licensen fra denne maskine?",
                "Programmet lukker, og der skal en licensnøgle til for at åbne det igen. "
                + "Dine diagrammer bliver liggende.\n\n"
                + "Pladsen på licensen bliver ikke frigivet automatisk — den skal fjernes i administrationen hos RalleLix.",
                "Fjern", "Behold", true);
            if (!confirmed)
                return;
            // Deactivate runs only after confirmation; the dialog then closes with false so the
            // caller does not start the program.
            _licenses.Deactivate();
            MayContinue = false;
            DialogResult = false;
        }

        private void OnContinue(object sender, RoutedEventArgs e)
        {
            // Reports true whatever state is on screen; only the button's visibility keeps this
            // path away from unusable states.
            MayContinue = true;
            DialogResult = true;
        }

        private void OnQuit(object sender, RoutedEventArgs e)
        {
            // Quit reports false, as removal does.
            MayContinue = false;
            DialogResult = false;
        }

        protected override void CloseWithoutResult()
        {
            base.CloseWithoutResult();
        }
    }
}
