/*
 * Covers three things. It covers file-type detection by extension, and shrinking a PDF without
 * losing pages or bookmarks. It also covers OfficeConverter.Deliver, which moves a temporary file
 * to its destination, creates the folder, replaces an older file and removes the temporary file
 * even when writing fails.
 */
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace BrisaRel.Tests
{
    public class ConvertTests : TestFiles
    {
        [Fact]
        public void KindOfGoesByExtension()
        {
            // Extensions match without regard to case. A name starting with ~$, as Office lock
            // files do, is Unsupported, and so is a name with no extension.
            Assert.Equal(FileKind.Word, FileTypes.KindOf(Path.Combine("In", "Report.DOCX")));
            Assert.Equal(FileKind.Pdf, FileTypes.KindOf("scan.pdf"));
            Assert.Equal(FileKind.Unsupported, FileTypes.KindOf(Path.Combine("In", "~$Report.docx")));
            Assert.Equal(FileKind.Unsupported, FileTypes.KindOf(Path.Combine("In", "README")));
        }

        [Fact]
        public void ShrinkFileKeepsPagesAndBookmarks()
        {
            // Four hundred uncompressed lines per page make the source large enough that shrinking
            // must at least halve it. i % 300 keeps every line on the 400-point-high page.
            string source = MakePdf("big.pdf", new[] { 300, 310 }, bookmark: "Start", compress: false, lines: 400);
            string slim = Path.Combine(Folder, "slim.pdf");

            PdfShrinker.ShrinkFile(source, slim);

            Assert.True(new FileInfo(slim).Length < new FileInfo(source).Length / 2);
            using (PdfDocument document = PdfReader.Open(slim, PdfDocumentOpenMode.Modify))
            {
                Assert.Equal(new[] { 300, 310 }, Widths(document));
                Assert.Equal("Start", document.Outlines[0].Title);
                Assert.Same(document.Pages[0], document.Outlines[0].DestinationPage);
            }
        }

        [Fact]
        public void DeliverMakesTheFolderReplacesTheFileAndRemovesTheTemporary()
        {
            string destination = Path.Combine(Folder, "PDF", "Report.pdf");
            // The second round finds the first file already there, so one test covers creating the
            // PDF folder and replacing the file.
            foreach (string content in new[] { "first", "second" })
            {
                string temp = OfficeConverter.NewTempFile();
                File.WriteAllText(temp, content);
                OfficeConverter.Deliver(temp, destination);
                Assert.False(File.Exists(temp));
                Assert.Equal(content, File.ReadAllText(destination));
            }
        }

        [Fact]
        public void DeliverToAPlaceItCannotWriteFails()
        {
            string temp = OfficeConverter.NewTempFile();
            File.WriteAllText(temp, "pdf");
            string file = Path.Combine(Folder, "PDF");
            File.WriteAllText(file, "");          // A file stands where the folder would go.

            // Creating the PDF folder fails because a file already has that name. The temporary
            // file must be removed even so.
            var error = Assert.Throws<ConversionException>(() => OfficeConverter.Deliver(temp, Path.Combine(file, "Report.pdf")));
            Assert.StartsWith("Cannot write the PDF (is it open in another program?): ", error.Message);
            Assert.False(File.Exists(temp));
        }
    }
}
