using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BrisaRel
{
    /// <summary>Reads "1, 3-5, 7" into the page numbers it describes.</summary>
    internal static class PageList
    {
        /// <summary>Throws with the wording the message boxes use, for anything that can't be read.</summary>
        public static List<int> Parse(string text, int pageCount)
        {
            var pages = new List<int>();
            // Commas and semicolons both separate. Empty parts are skipped, so "1,,3," reads as 1,
            // 3.
            foreach (string part in text.Split(new[] { ',', ';' }))
            {
                if (part.Trim().Length == 0) continue;

                // Splits on a hyphen or an en dash. A single number leaves one part, so first and
                // last are the same.
                string[] ends = part.Split(new[] { '-', '–' });
                // "5-" or "-5" leaves an empty end and is rejected. Signs and decimals are
                // rejected too, since NumberStyles.None allows digits only.
                if (ends.Length > 2 || !TryNumber(ends[0], out int first) || !TryNumber(ends[ends.Length - 1], out int last))
                    throw new ConversionException("\"" + part.Trim() + "\" is not a page number or a range like 5-7.");

                foreach (int number in new[] { first, last })
                {
                    // Both ends are checked before expanding, so "3-999" on a 10-page PDF fails on
                    // 999.
                    if (number < 1 || number > pageCount)
                        throw new ConversionException("Page " + number + " does not exist — the PDF has "
                                                      + (pageCount == 1 ? "1 page." : pageCount + " pages."));
                }

                int step = first <= last ? 1 : -1;  // A reversed range means last-to-first, not nothing.
                for (int number = first; ; number += step)
                {
                    if (!pages.Contains(number)) pages.Add(number);   // Once even if the ranges overlap;
                    if (number == last) break;                        // dupes would make a duplicate page.
                }
            }
            // Reached for empty text or text with only separators.
            if (pages.Count == 0) throw new ConversionException("Enter the page numbers to extract, for example 1, 3, 5-7.");
            return pages;
        }

        private static bool TryNumber(string text, out int number)
        {
            return int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }

        /// <summary>Puts consecutive pages back into range form, for a file name and a description of the result.</summary>
        public static string Format(IList<int> pages)
        {
            var parts = new StringBuilder();
            for (int i = 0; i < pages.Count; i++)
            {
                // [1,2,3,7,9,10] gives "1-3,7,9,10": a run of two is written with a comma, three
                // or more with a dash. Only ascending runs join, so 7,6,5 stays as it is.
                int run = i;
                while (run + 1 < pages.Count && pages[run + 1] == pages[run] + 1) run++;

                if (parts.Length > 0) parts.Append(',');
                parts.Append(pages[i]);
                if (run > i) parts.Append(run == i + 1 ? "," : "-").Append(pages[run]);
                i = run;
            }
            return parts.ToString();
        }
    }
}
