/*
 * Reads the resource names compiled into the program's assembly. It requires an entry
 * help/<topic>.baml, the compiled form of a XAML page, for each help topic.
 */
using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;

namespace BrisaRel.Tests
{
    public class HelpTests
    {
        [Fact]
        public void EveryTopicHasItsArticleInTheProgram()
        {
            string[] compiled;
            // WPF stores compiled XAML in the assembly's g.resources stream, keyed by the
            // lowercased path.
            using (var stream = typeof(AppSettings).Assembly.GetManifestResourceStream("BrisaRel.g.resources"))
            using (var reader = new ResourceReader(stream))
                compiled = reader.Cast<DictionaryEntry>().Select(e => (string)e.Key).ToArray();

            // The topics that HelpWindow lists.
            foreach (string topic in new[] { "start", "menu", "convert", "combine", "extract", "settings", "answers" })
                Assert.Contains("help/" + topic + ".baml", compiled);
        }
    }
}
