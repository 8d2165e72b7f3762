/*
 * Tests page extraction from end to end, PageList parsing of typed page lists with its error
 * messages, and PageList.Format. It also tests how PdfExtractor tells an unreadable file from a
 * password-protected one.
 */
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BrisaRel.Tests
{
    public class ExtractTests : TestFiles
    {
        [Fact]
        public void ExtractsThePagesAskedForInTheirOrder()
        {
            string source = MakePdf("Report.pdf", new[] { 210, 220, 230, 240, 250 });
            string destination = Path.Combine(Folder, "Out", "Report - pages 4,2-1.pdf");

            // As ExtractDialog does it: the user's text, a temporary file, then delivery.
            using (var extractor = new PdfExtractor(source))
            {
                // "4, 2-1" yields 4, 2, 1, because the range runs downward. The pages come out
                // with widths 240, 220, 210. The Out folder does not exist yet, so Deliver has to
                // create it.
                List<int> pages = PageList.Parse("4, 2-1", extractor.PageCount);
                string temp = OfficeConverter.NewTempFile();
                extractor.Write(pages, temp);
                OfficeConverter.Deliver(temp, destination);
            }

            using (PdfDocument result = PdfReader.Open(destination, PdfDocumentOpenMode.Import))
            {
                Assert.Equal(new[] { 240, 220, 210 }, Widths(result));
                Assert.Equal("/None", PrintScaling(result));
            }
        }

        [Fact]
        public void PageListReadsRangesOnceAndInOrder()
        {
            // Overlapping ranges give each page once, in the place it first appears: 1-3 then 2-4
            // adds only 4.
            Assert.Equal(new[] { 1, 2, 3, 4 }, PageList.Parse("1-3, 2-4", 10));
            // A semicolon also separates items, and a range may run downward.
            Assert.Equal(new[] { 5, 4, 3, 7 }, PageList.Parse("5-3; 7", 10));
            // Spaces and empty items are ignored, and an en dash counts as the range dash.
            Assert.Equal(new[] { 1, 3, 2 }, PageList.Parse(" 1,,3–2, ", 10));
        }

        /// <summary>
        /// Each row gives the text, the page count and the expected message. The one-page row
        /// checks the singular "page", and page 0 is refused as not existing.
        /// </summary>
        [Theory]
        [InlineData("", 5, "Enter the page numbers to extract, for example 1, 3, 5-7.")]
        [InlineData("2, 3-9", 5, "Page 9 does not exist — the PDF has 5 pages.")]
        [InlineData("0", 1, "Page 0 does not exist — the PDF has 1 page.")]
        [InlineData("5-", 9, "\"5-\" is not a page number or a range like 5-7.")]
        [InlineData("1-2-3", 9, "\"1-2-3\" is not a page number or a range like 5-7.")]
        public void PageListRefusesWhatItCannotRead(string text, int pageCount, string message)
        {
            Assert.Equal(message, Assert.Throws<ConversionException>(() => PageList.Parse(text, pageCount)).Message);
        }

        [Fact]
        public void PageListFormatJoinsAscendingRuns()
        {
            // An ascending run of three pages becomes a range: 1, 2, 3 gives 1-3. The pair 9, 10
            // stays as two numbers, and the descending 7, 6, 5 is not joined.
            Assert.Equal("1-3,7,9,10", PageList.Format(new[] { 1, 2, 3, 7, 9, 10 }));
            Assert.Equal("7,6,5", PageList.Format(new[] { 7, 6, 5 }));
        }

        [Fact]
        public void ExtractorTellsANonPdfFromAProtectedOne()
        {
            string text = Path.Combine(Folder, "notes.pdf");
            File.WriteAllText(text, "not a PDF");
            Assert.StartsWith("The PDF could not be read: ",
                Assert.Throws<ConversionException>(() => new PdfExtractor(text)).Message);

            string locked = Path.Combine(Folder, "locked.pdf");
            // A saved document with a user password is encrypted, so the extractor sees a
            // protected file.
            using (var document = new PdfDocument())
            {
                document.AddPage();
                document.SecuritySettings.UserPassword = "secret";
                document.Save(locked);
            }
            Assert.Equal("The PDF is password-protected, so its pages cannot be extracted.",
                Assert.Throws<ConversionException>(() => new PdfExtractor(locked)).Message);
        }
    }
}
