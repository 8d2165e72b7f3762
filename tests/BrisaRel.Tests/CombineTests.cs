/*
 * Combines generated PDFs whose pages are told apart by their widths. It checks the page order,
 * the page count for each file, one bookmark per file at that file's first page, and the
 * print-scaling preference. A second test checks that a file that is not a PDF makes Combine
 * throw.
 */
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BrisaRel.Tests
{
    public class CombineTests : TestFiles
    {
        [Fact]
        public void CombinesWithABookmarkPerFile()
        {
            string first = MakePdf("a.pdf", new[] { 210, 220 });
            string second = MakePdf("b.pdf", new[] { 310, 320, 330 });
            string output = Path.Combine(Folder, "Combined.pdf");

            // The last argument asks for shrinking, and result.Shrunk reports that it happened.
            CombineResult result = PdfCombiner.Combine(new[] { first, second }, new[] { "Letter", "Budget" }, output, true);

            Assert.Equal(new[] { 2, 3 }, result.PageCounts);
            Assert.True(result.Shrunk);
            using (PdfDocument combined = PdfReader.Open(output, PdfDocumentOpenMode.Modify))
            {
                Assert.Equal(new[] { 210, 220, 310, 320, 330 }, Widths(combined));
                Assert.Equal(2, combined.Outlines.Count);
                Assert.Equal("Letter", combined.Outlines[0].Title);
                Assert.Same(combined.Pages[0], combined.Outlines[0].DestinationPage);
                Assert.Equal("Budget", combined.Outlines[1].Title);
                // The second file's bookmark points at index 2 because the first file added two
                // pages (widths 210 and 220).
                Assert.Same(combined.Pages[2], combined.Outlines[1].DestinationPage);
                Assert.Equal("/None", PrintScaling(combined));
            }
        }

        [Fact]
        public void AnUnreadablePartFailsBothPasses()
        {
            string good = MakePdf("a.pdf", new[] { 210 });
            string bad = Path.Combine(Folder, "b.pdf");
            File.WriteAllText(bad, "not a PDF");

            // Any exception type passes, because the test only requires that Combine fails on the
            // unreadable part.
            Assert.ThrowsAny<System.Exception>(() =>
                PdfCombiner.Combine(new[] { good, bad }, new[] { "a", "b" }, Path.Combine(Folder, "out.pdf"), true));
        }
    }
}
