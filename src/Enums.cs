/*
 * Enumerations shared by the settings, the settings window and the right-click menu registration.
 */
namespace BrisaRel
{
    internal enum BatchMode { Convert, Combine }
    internal enum ExcelSheetMode { Ask, First, Nth, All }
    /// <summary>
    /// Cast straight from the existing-file combo's SelectedIndex, so the members must stay in the
    /// same order as the combo's items.
    /// </summary>
    internal enum ExistingFileAction { Overwrite, KeepBoth, Skip }
    internal enum FileKind { Unsupported, Word, Excel, PowerPoint, Pdf }
    internal enum ItemState { Waiting, Converting, Done, Skipped, Failed, Cancelled }
    internal enum OutputLocation { SameFolder, Subfolder, FixedFolder, Ask }
    internal enum PdfMethod { SaveAs, Print }
    internal enum ShellStatus { NotInstalled, Installed, InstalledForAllUsers, InstalledElsewhere }
}
