namespace BrisaRel
{
    /// <summary>Which of a workbook's sheets to convert.</summary>
    internal sealed class ExcelSheetChoice
    {
        /// <summary>
        /// Both values are fixed at construction; the type has no setters.
        /// </summary>
        public ExcelSheetChoice(ExcelSheetMode mode, int sheetNumber)
        {
            Mode = mode;
            SheetNumber = sheetNumber;
        }

        public ExcelSheetMode Mode { get; }

        public int SheetNumber { get; }
    }
}
