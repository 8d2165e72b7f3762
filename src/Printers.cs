/*
 * Thin wrappers over the Windows spooler API, plus a lookup in the current user's printer list in
 * the registry. Exists tests a name by opening a printer handle and closing it straight away.
 * GetDefault uses a two-call pattern: first query the size, then fill a buffer. ExcelNameWithPort
 * builds the "name on port" form from the Devices registry value.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace BrisaRel
{
    /// <summary>Installed Windows printers and the default printer.</summary>
    internal static class Printers
    {
        public const string PdfPrinter = "Microsoft Print to PDF";

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetDefaultPrinter(StringBuilder buffer, ref int size);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool SetDefaultPrinter(string name);

        public static bool Exists(string name)
        {
            IntPtr handle;
            if (!OpenPrinter(name, out handle, IntPtr.Zero))
            {
                return false;
            }
            ClosePrinter(handle);
            return true;
        }

        public static string GetDefault()
        {
            int size = 0;
            // With no buffer the call fails and writes the needed length in characters, including
            // the terminating null, into size.
            GetDefaultPrinter(null, ref size);
            if (size == 0)
            {
                return null; // no default printer
            }
            // The capacity equals that reported length, so the second call has room for the name.
            StringBuilder buffer = new StringBuilder(size);
            return GetDefaultPrinter(buffer, ref size) ? buffer.ToString() : null;
        }

        public static void SetDefault(string name)
        {
            SetDefaultPrinter(name);
        }

        /// <summary>
        /// The printer's name followed by " on " and its port, read from the user's device list.
        /// Null when the printer is not listed there.
        /// </summary>
        public static string ExcelNameWithPort(string name)
        {
            using (RegistryKey devices = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Devices"))
            {
                string port = devices?.GetValue(name) as string;
                // A Devices value has the form "winspool,Ne01:", and the port is the text after
                // the first comma, so printer P gives "P on Ne01:". A missing key, a missing value
                // or a value with no comma all give null.
                int comma = port == null ? -1 : port.IndexOf(',');
                return comma < 0 ? null : name + " on " + port.Substring(comma + 1);
            }
        }
    }
}
