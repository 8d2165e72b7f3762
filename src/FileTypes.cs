/*
 * Maps file extensions, ignoring case, to the Office application kind or PDF kind that handles
 * them. KindOf classifies a path by its extension after rejecting Office lock files.
 * OfficeExtensions and ExtensionsOf build their lists from the same table, so a new entry shows up
 * in all three.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BrisaRel
{
    /// <summary>Extension to file-type mapping.</summary>
    internal static class FileTypes
    {
        public const string PdfExtension = ".pdf";

        private static readonly Dictionary<string, FileKind> Map = new Dictionary<string, FileKind>(StringComparer.OrdinalIgnoreCase)
        {
            { ".doc", FileKind.Word }, { ".docx", FileKind.Word }, { ".docm", FileKind.Word }, { ".rtf", FileKind.Word },
            { ".xls", FileKind.Excel }, { ".xlsx", FileKind.Excel }, { ".xlsm", FileKind.Excel }, { ".xlsb", FileKind.Excel },
            { ".ppt", FileKind.PowerPoint }, { ".pptx", FileKind.PowerPoint }, { ".pptm", FileKind.PowerPoint }, { ".pps", FileKind.PowerPoint }, { ".ppsx", FileKind.PowerPoint }, { ".ppsm", FileKind.PowerPoint },
            { ".pdf", FileKind.Pdf }
        };

        public static IEnumerable<string> OfficeExtensions
        {
            // Evaluated lazily on each enumeration; yields every mapped extension except .pdf.
            get { return Map.Where(e => e.Value != FileKind.Pdf).Select(e => e.Key); }
        }

        public static IEnumerable<string> ExtensionsOf(FileKind kind)
        {
            return Map.Where(e => e.Value == kind).Select(e => e.Key);
        }

        public static FileKind KindOf(string path)
        {
            if (Path.GetFileName(path).StartsWith("~$", StringComparison.Ordinal))
            {
                return FileKind.Unsupported; // Office lock file left behind by an open document
            }

            FileKind kind;
            // GetExtension takes the text from the last dot, so "report.v2.DOCX" gives ".DOCX",
            // which matches ".docx" through the ignore-case comparer.
            return Map.TryGetValue(Path.GetExtension(path), out kind) ? kind : FileKind.Unsupported;
        }
    }
}
