/*
 * Reads the command line and either opens one of several windows, silently installs or removes the
 * shell integration, or starts a batch, returning the process exit code. With no arguments, or
 * with extract or combine/convert lacking files, it falls back to the settings window. Batch
 * copies of the program coordinate through a mutex named per mode: the first copy hosts the
 * progress window and the later ones hand their files to it over a pipe. Failures surface as a
 * warning message box or as exit code 1.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace BrisaRel
{
    static class Program
    {
        /// <summary>
        /// Passing -1 grants every process the right to take the foreground, so the hosting copy
        /// can raise its window when files arrive from this one.
        /// </summary>
        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

        // Arguments from the Explorer shell verbs, or none when run from the desktop.
        //   [combine|convert] <file> [<file> ...]
        //   extract <file>
        //   help [<topic>]
        //   install|uninstall [allusers]
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length == 0) return RunSettings();

            // True only for exactly two arguments where the second is the allusers switch. Any
            // other second argument makes install and uninstall fall through to the later checks.
            var allUsers = args.Length == 2 && IsSwitch(args[1], "allusers");
            if ((args.Length == 1 || allUsers) && IsSwitch(args[0], "install"))
                return RunSilently(() => ShellIntegration.Install(allUsers));
            if ((args.Length == 1 || allUsers) && IsSwitch(args[0], "uninstall"))
                return RunSilently(() => ShellIntegration.Uninstall(allUsers));
            if (IsSwitch(args[0], "help")) return RunHelp(args.Length > 1 ? args[1] : null);
            if (IsSwitch(args[0], "extract"))
                return args.Length == 2 ? RunExtract(args[1]) : RunSettings();

            var mode = BatchMode.Convert;
            // Without a combine or convert verb, every argument, including the first, is treated
            // as a file to convert.
            var files = args;
            if (IsSwitch(args[0], "combine") || IsSwitch(args[0], "convert"))
            {
                if (IsSwitch(args[0], "combine")) mode = BatchMode.Combine;
                files = args.Skip(1).ToArray();
            }
            return files.Length == 0 ? RunSettings() : RunBatch(mode, files);
        }

        /// <summary>
        /// Matches "/name" or "--name" in any letter case; a bare "install" is not a switch.
        /// </summary>
        static bool IsSwitch(string arg, string name) =>
            string.Equals(arg, "/" + name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(arg, "--" + name, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Swallows every exception, so install and uninstall show no UI and report failure only
        /// through exit code 1.
        /// </summary>
        static int RunSilently(Action action)
        {
            try { action(); return 0; }
            catch (Exception) { return 1; }
        }

        // The shell starts one copy per selected file. The first one to take the mutex
        // hosts the window; the others send their files over the pipe and close.
        static int RunBatch(BatchMode mode, string[] files)
        {
            // Forty attempts with a 250 ms pause after each give roughly ten seconds of retrying
            // before the error is shown.
            const int attempts = 40;

            for (var attempt = 0; attempt < attempts; attempt++)
            {
                using (var host = new Mutex(true, "Local\\BrisaRel.Host." + mode, out var first))
                {
                    try
                    {
                        // The host keeps the mutex until its window closes, so later copies send
                        // their files instead of hosting.
                        if (first) return RunHost(mode, files);
                    }
                    finally { if (first) host.ReleaseMutex(); }
                }

                // Let the host bring its window to the front.
                AllowSetForegroundWindow(-1);

                // If sending fails, the loop tries the mutex again, so this copy can become the
                // host once a previous host has exited.
                if (BatchPipe.TrySend(mode, files)) return 0;
                Thread.Sleep(250);
            }

            ShowError("Another conversion is running but is not responding. Close it and try again.");
            return 1;
        }

        // Each window is loaded inside its own method so the runtime only loads the one a
        // command asks for.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunHost(BatchMode mode, string[] files) =>
            new App().Run(new ProgressWindow(mode, files));

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunSettings() => new App().Run(new MainWindow());

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunHelp(string topic) => new App().Run(new HelpWindow(topic));

        static int RunExtract(string file)
        {
            if (!PdfCombiner.IsAvailable)
            {
                ShowError("PdfSharp.dll is missing from the program folder.");
                return 1;
            }
            return ExtractPages(file);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int ExtractPages(string file)
        {
            PdfExtractor extractor;
            try
            {
                // The filter covers the path errors GetFullPath can raise and ConversionException
                // from the existence check or the extractor. Any other exception propagates.
                file = Path.GetFullPath(file);
                if (!File.Exists(file)) throw new ConversionException("The file no longer exists.");
                extractor = new PdfExtractor(file);
            }
            catch (Exception ex) when (
                ex is ConversionException ||
                ex is ArgumentException ||
                ex is NotSupportedException ||
                ex is PathTooLongException)
            {
                ShowError(ex.Message);
                return 1;
            }

            return new App().Run(new ExtractDialog(file, extractor));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ShowError(string message) =>
            MessageBox.Show(message, Brand.Product, MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
