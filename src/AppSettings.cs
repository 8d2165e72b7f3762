/*
 * Keeps the settings window's choices as public fields with defaults and copies them to and from
 * one per-user registry key. Load starts from a fresh instance, so any value that is missing, of
 * the wrong kind or not a named enum member keeps its field default. Save writes enums as their
 * names and numbers and flags as DWORDs, the forms ReadEnum and ReadInt expect back. FolderFor
 * turns the output choice into a folder for one source file.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace BrisaRel
{
    /// <summary>What the user has chosen in the settings window, kept between runs in the registry.</summary>
    internal sealed class AppSettings
    {
        /// <summary>
        /// Relative to HKEY_CURRENT_USER. Load only opens it and Save creates it if absent, so
        /// nothing is written until the first save.
        /// </summary>
        private const string KeyPath = @"Software\Selnoren\PDF Converter";

        public OutputLocation OutputLocation;
        public string SubfolderName = "PDF";
        public string FixedFolder = "";
        public ExistingFileAction ExistingFile;

        public ExcelSheetMode ExcelMode;                      // What to do with each workbook's sheet(s).
        public int ExcelSheetNumber = 1;                      // Which worksheet when only one is taken.
        public int PowerPointOutputType = 1;
        public bool PowerPointHiddenSlides;
        public PdfMethod PdfMethod;
        public bool ShrinkPdfs = true;
        public bool CloseWhenDone;
        public bool OpenFolderWhenDone;

        /// <summary>Where a given source file's converted copy should be saved.</summary>
        public string FolderFor(string source)
        {
            // For example, C:\Docs\a.docx with Subfolder and a SubfolderName of " PDF " gives
            // C:\Docs\PDF. A blank subfolder or fixed folder name falls back to the source's own
            // folder.
            string folder = Path.GetDirectoryName(source);
            if (OutputLocation == OutputLocation.Subfolder && !string.IsNullOrWhiteSpace(SubfolderName))
                return Path.Combine(folder, SubfolderName.Trim());
            if (OutputLocation == OutputLocation.FixedFolder && !string.IsNullOrWhiteSpace(FixedFolder))
                return FixedFolder.Trim();
            return folder;
        }

        public static AppSettings Load()
        {
            var settings = new AppSettings();
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                if (key == null) return settings;   // First run: the defaults above.

                settings.OutputLocation = ReadEnum(key, "OutputLocation", settings.OutputLocation);
                // A value stored as some other registry kind makes the as-cast yield null, so the
                // default is kept.
                settings.SubfolderName = key.GetValue("SubfolderName", settings.SubfolderName) as string ?? settings.SubfolderName;
                settings.FixedFolder = key.GetValue("FixedFolder", settings.FixedFolder) as string ?? settings.FixedFolder;
                settings.ExistingFile = ReadEnum(key, "ExistingFile", settings.ExistingFile);
                settings.ExcelMode = ReadEnum(key, "ExcelMode", settings.ExcelMode);
                // Clamped so a stored 0 or negative number still means the first sheet.
                settings.ExcelSheetNumber = Math.Max(1, ReadInt(key, "ExcelSheetNumber", settings.ExcelSheetNumber));
                settings.PowerPointOutputType = ReadInt(key, "PowerPointOutputType", settings.PowerPointOutputType);
                // Any nonzero DWORD reads as true, not only 1.
                settings.PowerPointHiddenSlides = ReadInt(key, "PowerPointHiddenSlides", 0) != 0;
                settings.PdfMethod = ReadEnum(key, "PdfMethod", settings.PdfMethod);
                // The fallback of 1 matches the field's default of true, so the first run shrinks.
                settings.ShrinkPdfs = ReadInt(key, "ShrinkPdfs", 1) != 0;
                settings.CloseWhenDone = ReadInt(key, "CloseWhenDone", 0) != 0;
                settings.OpenFolderWhenDone = ReadInt(key, "OpenFolderWhenDone", 0) != 0;
            }
            return settings;
        }

        public void Save()
        {
            // CreateSubKey opens the existing key for writing or creates it.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("OutputLocation", OutputLocation.ToString());
                key.SetValue("SubfolderName", SubfolderName ?? "");
                key.SetValue("FixedFolder", FixedFolder ?? "");
                key.SetValue("ExistingFile", ExistingFile.ToString());
                key.SetValue("ExcelMode", ExcelMode.ToString());
                key.SetValue("ExcelSheetNumber", ExcelSheetNumber, RegistryValueKind.DWord);
                key.SetValue("PowerPointOutputType", PowerPointOutputType, RegistryValueKind.DWord);
                key.SetValue("PowerPointHiddenSlides", PowerPointHiddenSlides ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("PdfMethod", PdfMethod.ToString());
                key.SetValue("ShrinkPdfs", ShrinkPdfs ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("CloseWhenDone", CloseWhenDone ? 1 : 0, RegistryValueKind.DWord);
                key.SetValue("OpenFolderWhenDone", OpenFolderWhenDone ? 1 : 0, RegistryValueKind.DWord);
            }
        }

        private static int ReadInt(RegistryKey key, string name, int fallback)
        {
            // Only a DWORD comes back as an int; a QWORD or a string such as "5" falls back.
            return key.GetValue(name) is int value ? value : fallback;
        }

        private static T ReadEnum<T>(RegistryKey key, string name, T fallback) where T : struct
        {
            // TryParse also accepts numeric text such as "7", so IsDefined rejects numbers that
            // name no member. A missing value gives null, which TryParse refuses.
            return Enum.TryParse(key.GetValue(name) as string, out T value) && Enum.IsDefined(typeof(T), value)
                       ? value : fallback;
        }
    }
}
