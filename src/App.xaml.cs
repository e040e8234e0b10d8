/*
 * Runs application startup: WPF elements take the current culture's language, unhandled UI-thread
 * exceptions are caught and reported, and command-line licence commands run before any window
 * appears. When LicenseConsole returns text, it is saved and shown, and the application shuts down
 * without calling base startup. Otherwise startup continues normally.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using SequenceByRalleLix.Services;

namespace SequenceByRalleLix
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // WPF-elementer følger den aktuelle kultur.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(
                    System.Windows.Markup.XmlLanguage.GetLanguage(
                        System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));

            // En uhåndteret fejl i UI-tråden må ikke forsvinde i det blå: vis den pænt
            // og hold programmet kørende.
            DispatcherUnhandledException += (_, args) =>
            {
                // The styled dialog is tried first, and if showing it throws, a plain message box
                // reports the same message.
                try
                {
                    Views.MessageDialog.Inform(
                        MainWindow,
                        "Sequence by RalleLix",
                        "Der opstod en uventet fejl",
                        args.Exception.Message,
                        Views.DialogSeverity.Danger);
                }
                catch
                {
                    MessageBox.Show($"Der opstod en uventet fejl:\n\n{args.Exception.Message}",
                        "Sequence by RalleLix", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Marking the exception handled keeps the dispatcher running instead of ending the
                // process.
                args.Handled = true;
            };

            // Licenskommandoer fra kommandolinjen: udskriften skrives, og programmet lukker.
            var output = LicenseConsole.Run(e.Args);
            // Null means the arguments held no licence command; any other text, even an empty
            // string, ends the program here.
            if (output != null)
            {
                WriteToConsole(output);
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        private const int AttachParentProcess = -1; // ATTACH_PARENT_PROCESS — fra kernel32

        [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
        [DllImport("kernel32.dll")] private static extern bool FreeConsole();

        /// <summary>
        /// Skriver udskriften, så den faktisk kan nås: den gemmes i en fil og skrives
        /// til den kaldende konsol, eller vises i en meddelelsesboks, når der ingen konsol er.
        /// </summary>
        private static void WriteToConsole(string text)
        {
            // The current directory is tried first, then the application folder; if both writes
            // fail, the note replaces the path in the message.
            var file = Path.Combine(Environment.CurrentDirectory, "licens-udskrift.txt");
            try { File.WriteAllText(file, text); }
            catch { file = Path.Combine(AppContext.BaseDirectory, "licens-udskrift.txt"); try { File.WriteAllText(file, text); } catch { file = "(kunne ikke gemmes)"; } }

            // AttachConsole with ATTACH_PARENT_PROCESS succeeds only when the process was started
            // from a console; otherwise the message box is the only visible output.
            if (AttachConsole(AttachParentProcess))
            {
                Console.WriteLine();
                Console.WriteLine(text);
                Console.WriteLine();
                Console.WriteLine($"Også gemt i: {file}");
                Console.WriteLine();
                FreeConsole();
                return;
            }
            MessageBox.Show($"{text}\n\nOgså gemt i:\n{file}", "Sequence by RalleLix — licens");
        }
    }
}
