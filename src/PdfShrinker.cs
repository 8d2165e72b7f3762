using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BrisaRel
{
    /// <summary>Document settings for the PDFs this program writes: print size and compression.</summary>
    internal static class PdfShrinker
    {
        /// <summary>
        /// Tells the viewer's print dialog not to scale the pages, so they print at the size they
        /// were made at. Called before pages are copied into a new document.
        /// </summary>
        public static void KeepPagesAsPrinted(PdfDocument document)
        {
            document.ViewerPreferences.Elements.SetName("/PrintScaling", "/None");
        }

        /// <summary>Sets the document to be written as small as PDFsharp can make it, when it is next saved.</summary>
        public static void Shrink(PdfDocument document)
        {
            document.Options.NoCompression = false;
            document.Options.CompressContentStreams = true;
            document.Options.FlateEncodeMode = PdfFlateEncodeMode.BestCompression;
            document.Options.Layout = PdfWriterLayout.Compact;

            // Streams that already have a filter are left as they are; Zip does nothing to them.
            foreach (PdfObject item in document.Internals.GetAllObjects())
                if (item is PdfDictionary dictionary && dictionary.Stream != null)
                    dictionary.Stream.Zip();
        }

        /// <summary>Writes a shrunk copy of source to destination, with the same pages, bookmarks and links.</summary>
        public static void ShrinkFile(string source, string destination)
        {
            using (PdfDocument document = PdfReader.Open(source, PdfDocumentOpenMode.Modify))
            {
                Shrink(document);
                document.Save(destination);
            }
        }
    }
}
