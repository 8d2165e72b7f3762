namespace BrisaRel
{
    internal enum BatchMode : int { Convert, Combine }
    internal enum ExcelSheetMode : int { Ask, First, Nth, All }
    /// <summary>
    /// The settings window casts combo indexes to these values, so keep the members in their
    /// current order.
    /// </summary>
    internal enum ExistingFileAction : int { Overwrite, KeepBoth, Skip }
    internal enum FileKind : int { Unsupported, Word, Excel, PowerPoint, Pdf }
    internal enum ItemState : int { Waiting, Converting, Done, Skipped, Failed, Cancelled }
    internal enum OutputLocation : int { SameFolder, Subfolder, FixedFolder, Ask }
    internal enum PdfMethod : int { SaveAs, Print }
    /// <summary>
    /// InstalledElsewhere means entries exist but are incomplete, old-style or point to another
    /// program path.
    /// </summary>
    internal enum ShellStatus : int { NotInstalled, Installed, InstalledForAllUsers, InstalledElsewhere }
}
