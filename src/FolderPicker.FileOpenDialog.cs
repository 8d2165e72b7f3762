using System.Runtime.InteropServices;

namespace BrisaRel
{
    internal static partial class FolderPicker
    {
        /// <summary>The shell's file-open dialog, created through COM and used as IFileDialog.</summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialog
        {
        }
    }
}
