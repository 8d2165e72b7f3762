using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace BrisaRel
{
    // The "Selnoren" entries in the right-click menu of office and PDF files (HKCU, or
    // HKLM for every user of the computer).
    internal static class ShellIntegration
    {
        // Under *\shell, so the same place serves office files and PDFs.
        private static readonly Verb[] Verbs = new Verb[]
        {
            // Office files: convert each one, or combine them, as one group.
            new Verb { Key = "Selnoren1Convert", Text = Brand.ConvertCommand, Switch = "/convert",
                       Extensions = FileTypes.OfficeExtensions, FirstOfGroup = true },
            new Verb { Key = "Selnoren2Combine", Text = Brand.CombineCommand, Switch = "/combine",
                       Extensions = FileTypes.OfficeExtensions, LastOfGroup = true },

            // A second group for PDFs alone: combining PDFs into one and pulling
            // pages out of one.
            new Verb { Key = "Selnoren2CombinePdf", Text = Brand.CombineCommand, Switch = "/combine",
                       Extensions = new[] { FileTypes.PdfExtension }, FirstOfGroup = true },
            new Verb { Key = "Selnoren3Extract", Text = Brand.ExtractCommand, Switch = "/extract",
                       Extensions = new[] { FileTypes.PdfExtension }, OneFileOnly = true, LastOfGroup = true },
        };

        /// <summary>
        /// Notifies Explorer that registered associations changed. It has no return value to check.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);

        private static string ExePath => Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// Both the program path and %1 are quoted so that paths with spaces stay one argument,
        /// e.g. "C:\My Tools\app.exe" /convert "%1".
        /// </summary>
        private static string CommandFor(Verb verb) => "\"" + ExePath + "\" " + verb.Switch + " \"%1\"";

        /// <summary>
        /// Install, Uninstall and GetStatus all build keys from this, so they always agree on where
        /// a verb lives.
        /// </summary>
        private static string VerbPath(string key) => @"Software\Classes\*\shell\" + key;
        private static string OldVerbPath(string extension, string key) =>
            @"Software\Classes\SystemFileAssociations\" + extension + @"\shell\" + key;

        /// <summary>
        /// Writing under HKLM needs administrator rights.
        /// </summary>
        private static RegistryKey Root(bool allUsers) => allUsers ? Registry.LocalMachine : Registry.CurrentUser;

        public static void Install(bool allUsers)
        {
            var root = Root(allUsers);
            // Old-style entries are cleared first so a command never shows twice in the menu.
            RemoveOld(root);

            foreach (var verb in Verbs)
            {
                // Clear any leftovers (a command from an older version) before writing.
                root.DeleteSubKeyTree(VerbPath(verb.Key), false);

                using (var key = root.CreateSubKey(VerbPath(verb.Key)))
                {
                    // The key's default value is the menu text.
                    key.SetValue("", verb.Text);
                    // ",0" picks the first icon in the program file.
                    key.SetValue("Icon", ExePath + ",0");

                    // What limits a command to its file types: a restriction on
                    // System.FileExtension.
                    key.SetValue("AppliesTo", verb.AppliesTo);

                    // A separator on either side of each group; "Single" on the
                    // commands that can only act on one file at a time.
                    key.SetValue("MultiSelectModel", verb.OneFileOnly ? "Single" : "Player");
                    // Keeps a double-click from running the command instead of opening the file.
                    key.SetValue("NeverDefault", "");
                    if (verb.FirstOfGroup) key.SetValue("SeparatorBefore", "");
                    if (verb.LastOfGroup) key.SetValue("SeparatorAfter", "");

                    using (var command = key.CreateSubKey("command"))
                        command.SetValue("", CommandFor(verb));
                }
            }
            // Explorer is notified once, after every verb has been written.
            NotifyShell();
        }

        public static void Uninstall(bool allUsers)
        {
            var root = Root(allUsers);
            RemoveOld(root);
            foreach (var verb in Verbs)
                root.DeleteSubKeyTree(VerbPath(verb.Key), false);
            NotifyShell();
        }

        // Entries from when the commands were listed under SystemFileAssociations.
        private static void RemoveOld(RegistryKey root)
        {
            foreach (var extension in FileTypes.OfficeExtensions)
                foreach (var verb in Verbs)
                    root.DeleteSubKeyTree(OldVerbPath(extension, verb.Key), false);
        }

        /// <summary>
        /// Stops at the first old-style entry found under any office extension.
        /// </summary>
        private static bool HasOld(RegistryKey root)
        {
            foreach (var extension in FileTypes.OfficeExtensions)
                foreach (var verb in Verbs)
                    using (var key = root.OpenSubKey(OldVerbPath(extension, verb.Key)))
                        if (key != null) return true;
            return false;
        }

        public static ShellStatus GetStatus()
        {
            var status = GetStatus(Registry.CurrentUser);
            // Per-user entries take precedence. HKLM counts only when nothing is set up per user,
            // and only a complete HKLM setup does. A partial one reads as NotInstalled.
            if (status == ShellStatus.NotInstalled && GetStatus(Registry.LocalMachine) == ShellStatus.Installed)
                status = ShellStatus.InstalledForAllUsers;
            return status;
        }

        private static ShellStatus GetStatus(RegistryKey root)
        {
            // "old" ends up meaning "some entry exists". Old-style entries both set it and rule
            // out "complete".
            bool old = HasOld(root), complete = !old;
            foreach (var verb in Verbs)
                using (var key = root.OpenSubKey(VerbPath(verb.Key)))
                using (var command = key?.OpenSubKey("command"))
                {
                    if (command == null) { complete = false; continue; }
                    old = true;
                    // The command is compared ignoring case, but AppliesTo must match exactly.
                    // Moving the program changes the command and makes this false.
                    if (!string.Equals(command.GetValue("") as string, CommandFor(verb), StringComparison.OrdinalIgnoreCase)
                        || (key.GetValue("AppliesTo") as string) != verb.AppliesTo)
                        complete = false;
                }

            if (!old) return ShellStatus.NotInstalled;
            // Entries exist but are old-style, missing for some verb, or point elsewhere.
            return complete ? ShellStatus.Installed : ShellStatus.InstalledElsewhere;
        }

        private static void NotifyShell()
        {
            // SHCNE_ASSOCCHANGED, so Explorer rebuilds its menus.
            SHChangeNotify(0x08000000, 0, IntPtr.Zero, IntPtr.Zero);
        }

        private sealed class Verb
        {
            public string Key, Text, Switch;
            public IEnumerable<string> Extensions;
            /// <summary>
            /// FirstOfGroup and LastOfGroup add the separators around a group.
            /// </summary>
            public bool OneFileOnly, FirstOfGroup, LastOfGroup;

            // "System.FileExtension:=".pdf" OR System.FileExtension:=".docx" ..."
            public string AppliesTo => string.Join(" OR ",
                Extensions.Select(e => "System.FileExtension:=\"" + e + "\""));
        }
    }
}
