/*
 * Constant display strings: company and product names, a summary, the three right-click command
 * captions and contact details. The settings window title uses the product name, and the shell
 * registration writes the captions as menu text.
 */
namespace BrisaRel
{
    // Names and texts shown in the menus and windows.
    internal static class Brand
    {
        public const string Company = "Selnoren";
        public const string Product = "Selnoren PDF Toolkit";
        public const string Summary = "Converts Word, Excel and PowerPoint files to PDF, combines files into one PDF and extracts pages from PDFs, straight from the right-click menu.";
        public const string ConvertCommand = "Selnoren Convert each file to PDF";
        /// <summary>
        /// Used as the caption of both combine verbs: the office-file group and the PDF-only group.
        /// </summary>
        public const string CombineCommand = "Selnoren Combine files to PDF";
        public const string ExtractCommand = "Selnoren Extract pages from PDF";
        public const string Developer = "Alex Sample";
        public const string Email = "alex.sample@mail.example";
    }
}
