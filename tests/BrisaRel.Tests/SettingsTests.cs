/*
 * Round-trips AppSettings through the registry and checks how Load falls back on missing or
 * unusable values. It also checks which folder FolderFor picks for each output location. The
 * Registry collection stops these tests from running in parallel with the other registry tests.
 * The backup restores Software\Selnoren after each test.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BrisaRel.Tests
{
    [Collection("Registry")]
    public class SettingsTests : IDisposable
    {
        private const string KeyPath = @"Software\Selnoren\PDF Converter";
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so each test
        /// takes and restores its own backup.
        /// </summary>
        private readonly RegistryBackup _backup = new RegistryBackup(@"Software\Selnoren");

        public void Dispose() { _backup.Dispose(); }

        [Fact]
        public void SaveThenLoadGivesBackEveryField()
        {
            var saved = new AppSettings
            {
                OutputLocation = OutputLocation.FixedFolder, SubfolderName = "Out", FixedFolder = "/srv/pdf",
                ExistingFile = ExistingFileAction.Skip, ExcelMode = ExcelSheetMode.Nth, ExcelSheetNumber = 4,
                PowerPointOutputType = 5, PowerPointHiddenSlides = true, PdfMethod = PdfMethod.Print,
                ShrinkPdfs = false, CloseWhenDone = true, OpenFolderWhenDone = true,
            };
            saved.Save();
            AppSettings loaded = AppSettings.Load();

            var defaults = new AppSettings();
            // Fields are compared by reflection, so every public field of AppSettings is covered.
            // The first check proves that saved holds a non-default value in each field.
            foreach (var field in typeof(AppSettings).GetFields())
            {
                Assert.NotEqual(field.GetValue(defaults), field.GetValue(saved));   // every field is tried
                Assert.Equal(field.GetValue(saved), field.GetValue(loaded));
            }
        }

        [Fact]
        public void LoadFallsBackOnValuesItCannotUse()
        {
            Registry.CurrentUser.DeleteSubKeyTree(KeyPath, false);
            Assert.Equal(1, AppSettings.Load().ExcelSheetNumber);                   // first run: the first sheet
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue("OutputLocation", "Desktop");                          // no such member
                key.SetValue("ExistingFile", "7");                                  // a number of no member
                key.SetValue("ExcelMode", "Nth");
                key.SetValue("SubfolderName", 3, RegistryValueKind.DWord);          // wrong type
                key.SetValue("PowerPointOutputType", "4");                          // wrong type
                key.SetValue("ExcelSheetNumber", 0, RegistryValueKind.DWord);
                key.SetValue("CloseWhenDone", 2, RegistryValueKind.DWord);
            }

            AppSettings loaded = AppSettings.Load();

            // Enum values are read by name. An unknown name and a bare number both give the
            // default, while "Nth" is accepted.
            Assert.Equal(OutputLocation.SameFolder, loaded.OutputLocation);
            Assert.Equal(ExistingFileAction.Overwrite, loaded.ExistingFile);
            Assert.Equal(ExcelSheetMode.Nth, loaded.ExcelMode);
            // Values stored with the wrong registry type fall back to their defaults, and sheet
            // number 0 falls back to 1.
            Assert.Equal("PDF", loaded.SubfolderName);
            Assert.Equal(1, loaded.PowerPointOutputType);
            Assert.Equal(1, loaded.ExcelSheetNumber);
            // The default is false, because the first test saves true as a non-default value. So
            // the DWord 2 is read as true.
            Assert.True(loaded.CloseWhenDone);
            Assert.True(loaded.ShrinkPdfs);                                         // missing: on
        }

        [Fact]
        public void FolderForFollowsTheChosenLocation()
        {
            string folder = Path.Combine(Path.GetTempPath(), "In");
            string source = Path.Combine(folder, "a.docx");
            string fixedFolder = Path.Combine(Path.GetTempPath(), "Out");

            // With default settings the PDF goes beside the source. The subfolder name and the
            // fixed folder are trimmed. A blank subfolder name, an unset fixed folder or Ask all
            // give the source's own folder.
            Assert.Equal(folder, new AppSettings().FolderFor(source));
            Assert.Equal(Path.Combine(folder, "PDF"),
                new AppSettings { OutputLocation = OutputLocation.Subfolder, SubfolderName = " PDF " }.FolderFor(source));
            Assert.Equal(folder, new AppSettings { OutputLocation = OutputLocation.Subfolder, SubfolderName = " " }.FolderFor(source));
            Assert.Equal(fixedFolder,
                new AppSettings { OutputLocation = OutputLocation.FixedFolder, FixedFolder = fixedFolder + " " }.FolderFor(source));
            Assert.Equal(folder, new AppSettings { OutputLocation = OutputLocation.FixedFolder }.FolderFor(source));
            Assert.Equal(folder, new AppSettings { OutputLocation = OutputLocation.Ask, FixedFolder = fixedFolder }.FolderFor(source));
        }
    }
}
