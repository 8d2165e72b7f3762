using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace BrisaRel
{
    internal sealed class CombineResult
    {
        /// <summary>Pages contributed by each input, in the order given.</summary>
        public int[] PageCounts;
        /// <summary>Whether the combined file was recompressed; false means it was written as is.</summary>
        public bool Shrunk;
    }

    /// <summary>
    /// Joins PDFs into one, keeping each source as its own bookmark. Shrinking is best-effort, so a
    /// combination that fails to shrink still comes out intact.
    /// </summary>
    internal static class PdfCombiner
    {
        /// <summary>Whether PDFsharp's assembly is present beside the executable.</summary>
        public static bool IsAvailable
        {
            get
            {
                // Checks only that the file is there, not that it loads.
                return File.Exists(Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "PdfSharp.dll"));
            }
        }

        public static void Check(string pdf)
        {
            // Opened and closed at once: the only point is that a file PDFsharp can't read fails
            // here with the constructor's wording.
            using (new PdfExtractor(pdf)) { }   // Raises the reader's message in the user's terms.
        }

        public static CombineResult Combine(IList<string> parts, IList<string> titles, string output, bool shrink)
        {
            if (shrink)
            {
                // Any failure during the shrinking attempt, including while reading a part, leads
                // to a full second pass without shrinking. A failure there reaches the caller.
                try { return new CombineResult { PageCounts = Write(parts, titles, output, true), Shrunk = true }; }
                catch (Exception) { }   // Tried without the shrink below.
            }
            return new CombineResult { PageCounts = Write(parts, titles, output, false), Shrunk = false };
        }

        private static int[] Write(IList<string> parts, IList<string> titles, string output, bool shrink)
        {
            // Indexed like parts; titles needs at least as many entries.
            var counts = new int[parts.Count];
            // Imported pages still draw on their sources, so those stay open until the save.
            var sources = new List<PdfDocument>();
            try
            {
                using (var combined = new PdfDocument())
                {
                    combined.Info.Creator = Brand.Product;
                    PdfShrinker.KeepPagesAsPrinted(combined);

                    for (int i = 0; i < parts.Count; i++)
                    {
                        PdfDocument doc = PdfReader.Open(parts[i], PdfDocumentOpenMode.Import);
                        sources.Add(doc);
                        // The result takes the highest version among the inputs.
                        if (doc.Version > combined.Version) combined.Version = doc.Version;

                        PdfPage first = null;
                        for (int p = 0; p < doc.PageCount; p++)
                        {
                            PdfPage added = combined.AddPage(doc.Pages[p]);
                            // The first page of each input is its bookmark target. An input with
                            // no pages gets no bookmark and a count of 0.
                            if (first == null) first = added;
                        }
                        counts[i] = doc.PageCount;

                        if (first != null) combined.Outlines.Add(titles[i], first, true);
                    }

                    if (shrink) PdfShrinker.Shrink(combined);
                    combined.Save(output);
                }
            }
            finally     // Only once the combined file has been saved are the sources closed.
            {
                foreach (PdfDocument doc in sources) doc.Dispose();
            }
            return counts;
        }
    }

    /// <summary>Copies a chosen set of pages out of one PDF into a new PDF.</summary>
    internal sealed class PdfExtractor : IDisposable
    {
        private readonly PdfDocument _source;

        public PdfExtractor(string path)
        {
            try
            {
                // Import mode allows copying pages into other documents but not changing or saving
                // this one.
                _source = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            }
            catch (Exception ex)
            {
                // Password and encryption failures are told apart only by the wording of
                // PDFsharp's message.
                throw new ConversionException(
                    ex.Message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0
                    || ex.Message.IndexOf("encrypt", StringComparison.OrdinalIgnoreCase) >= 0
                        ? "The PDF is password-protected, so its pages cannot be extracted."
                        : "The PDF could not be read: " + ex.Message);
            }
        }

        public int PageCount { get { return _source.PageCount; } }

        public void Write(IEnumerable<int> pages, string output)
        {
            using (var extracted = new PdfDocument())
            {
                extracted.Info.Creator = Brand.Product;
                extracted.Version = _source.Version;   // Same PDF version as the source.
                PdfShrinker.KeepPagesAsPrinted(extracted);
                // Page numbers are 1-based and taken in the order given, as PageList.Parse
                // produces them within 1..PageCount.
                foreach (int number in pages) extracted.AddPage(_source.Pages[number - 1]);
                extracted.Save(output);
            }
        }

        public void Dispose() { _source.Dispose(); }
    }
}
