/*
 * Shows the shell's file-open dialog in folder-picking mode and returns the chosen file-system
 * path. Show creates the dialog, adds the pick-folders and force-file-system options, and starts
 * in the given folder when it exists. It then shows the dialog modally over the owner window's
 * handle and reads the path of the result item. The nested COM interfaces must list their methods
 * in vtable order, so methods this code never calls are still declared to keep later slots in
 * place.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BrisaRel
{
    /// <summary>The Vista-style folder dialog through COM; WPF carries no folder browser of its own.</summary>
    internal static partial class FolderPicker
    {
        /// <returns>The chosen folder's path, or null when cancelled.</returns>
        public static string Show(Window owner, string title, string startFolder)
        {
            IFileDialog dialog = (IFileDialog)new FileOpenDialog();
            uint options;
            dialog.GetOptions(out options);
            // Reading the current options first and ORing in the new flags keeps the dialog's
            // default flags instead of overwriting them.
            dialog.SetOptions(options | 0x20 /* FOS_PICKFOLDERS */ | 0x40 /* FOS_FORCEFILESYSTEM */);
            dialog.SetTitle(title);

            Guid iid = typeof(IShellItem).GUID;
            IShellItem start;
            // A start folder that is missing or fails to parse is skipped, and the dialog opens at
            // its own default location.
            if (System.IO.Directory.Exists(startFolder) && SHCreateItemFromParsingName(startFolder, IntPtr.Zero, ref iid, out start) == 0)
            {
                dialog.SetFolder(start);
            }

            // PreserveSig makes Show return its HRESULT instead of throwing; cancelling gives a
            // nonzero value, so it and any other failure return null.
            if (dialog.Show(new WindowInteropHelper(owner).Handle) != 0)
            {
                return null;
            }

            IShellItem item;
            dialog.GetResult(out item);
            string path;
            // The force-file-system option ensures the chosen item has a file-system path for this
            // form to return.
            item.GetDisplayName(0x80058000 /* SIGDN_FILESYSPATH */, out path);
            return path;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(string path, IntPtr context, ref Guid iid, out IShellItem item);

        [ComImport, Guid("42F85136-DB7E-439C-85F1-E4075D135FC8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr types);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem folder);
            void SetFolder(IShellItem folder);
            void GetFolder(out IShellItem folder);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
        }

        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr context, ref Guid handler, ref Guid iid, out IntPtr result);
            void GetParent(out IShellItem parent);
            /// <summary>
            /// Only the first three IShellItem methods are declared; omitting slots after the last
            /// one used leaves the earlier offsets correct.
            /// </summary>
            void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        }
    }
}
