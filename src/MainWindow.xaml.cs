/*
 * Hosts either the start screen or the editor in one content host and controls access through the
 * licence state. The licence is checked once the window has loaded. A usable licence starts a
 * background recheck; otherwise the licence dialog decides whether the application may continue. A
 * recheck that reports withdrawal returns to the UI thread, saves an open editor's recovery copy,
 * warns the user and shows the dialog again.
 */
using System.Threading.Tasks;
using System.Windows;
using SequenceByRalleLix.Common;
using SequenceByRalleLix.Models;
using SequenceByRalleLix.Services;
using SequenceByRalleLix.Views;

namespace SequenceByRalleLix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One store is shared by every start view and editor view created here.
        /// </summary>
        private readonly DiagramStore _store = new();
        private readonly LicenseManager _licenses = new();

        /// <summary>
        /// Licensstatus vi arbejder ud fra.
        /// </summary>
        public LicenseState License { get; private set; } = new(LicenseStatus.Trial, 0, null);

        public MainWindow()
        {
            InitializeComponent();

            var logo = BrandLogo.Mark;
            if (logo != null) Icon = logo;

            // Licensen kontrolleres først når vinduet er på plads, så en udløbet
            // licens vises som et pænt valg og ikke som en død proces på skærmen.
            Loaded += (_, _) => CheckLicense();
            // ShowStart runs before Loaded fires, so a start view already exists when CheckLicense
            // calls RefreshStart.
            ShowStart();
        }

        /// <summary>
        /// Kontrollerer licensen. Er den brugbar, startes der med en genkontrol i
        /// baggrunden; ellers vises licensdialogen.
        /// </summary>
        private void CheckLicense()
        {
            License = _licenses.Evaluate();

            if (License.IsUsable)
            {
                RecheckInBackground();
                RefreshStart();
                return;
            }

            var dialog = new LicenseDialog(_licenses, License, fetchTrial: true) { Owner = this };
            // ShowDialog blocks until the dialog closes, and the licence is evaluated again
            // afterwards so License reflects what the dialog left behind.
            dialog.ShowDialog();
            if (!dialog.MayContinue)
            {
                Application.Current.Shutdown();
                return;
            }

            License = _licenses.Evaluate();
            RefreshStart();
        }

        /// <summary>
        /// Spørger licensserveren i baggrunden, så en trukket licens også opdages.
        /// Fejler genkontrollen, sker der intet.
        /// </summary>
        private void RecheckInBackground()
        {
            // Runs on the thread pool without being awaited: exceptions from RecheckAsync are
            // swallowed, and only a Withdrawn outcome reaches the UI.
            _ = Task.Run(async () =>
            {
                LicenseManager.RecheckOutcome outcome;
                try { outcome = await _licenses.RecheckAsync(); }
                catch { return; }

                if (outcome != LicenseManager.RecheckOutcome.Withdrawn) return;

                // Marshals back to the dispatcher because LicenseWithdrawn changes window state
                // and shows dialogs.
                await Dispatcher.InvokeAsync(LicenseWithdrawn);
            });
        }

        private void LicenseWithdrawn()
        {
            License = _licenses.Evaluate();
            RefreshStart();
            // A fresh evaluation that is still usable ends here; otherwise the recovery copy is
            // saved before any dialog, so work survives even if the user then closes the program.
            if (License.IsUsable) return;

            // Først lægges ugemt arbejde til side, så det kan tilbydes næste gang.
            if (RootHost.Content is EditorView editor) editor.SaveRecoveryCopy();

            MessageDialog.Inform(this, "Licens", "Licensen er trukket tilbage",
                "Licensserveren oplyser at nøglen ikke længere er gyldig. Indsæt en ny nøgle for at fortsætte.\n\nDine diagrammer er urørte, og ugemt arbejde er lagt til side — det bliver tilbudt næste gang programmet åbnes.",
                DialogSeverity.Warning);

            var dialog = new LicenseDialog(_licenses, License, fetchTrial: false) { Owner = this };
            dialog.ShowDialog();
            // Declining shuts down the whole application, just as at startup.
            if (!dialog.MayContinue)
            {
                Application.Current.Shutdown();
                return;
            }

            License = _licenses.Evaluate();
            RefreshStart();
        }

        /// <summary>Giver startskærmen den aktuelle licensstatus.</summary>
        private void RefreshStart()
        {
            if (RootHost.Content is StartView start) start.ShowLicense(License);
        }

        public void ShowStart()
        {
            var start = new StartView(_store);
            start.OpenRequested += diagram => ShowEditor(diagram);
            start.LicenseChanged += state => License = state;
            RootHost.Content = start;
            Title = "Sequence by RalleLix";
            RefreshStart();
        }

        public void ShowEditor(SequenceDiagram diagram)
        {
            var editor = new EditorView(_store, diagram);
            // Closing the editor builds a fresh start view, which gets the current licence through
            // RefreshStart.
            editor.CloseRequested += ShowStart;
            RootHost.Content = editor;
            Title = $"{diagram.Name} — Sequence by RalleLix";
        }
    }
}
