using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using PdfSharp.Drawing;
using PdfSharp.Pdf;

namespace BrisaRel.Tests
{
    /// <summary>A folder of its own for each test, removed afterwards, and the PDFs the tests read.</summary>
    public abstract class TestFiles : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "BrisaRel.Tests", Guid.NewGuid().ToString("N"));

        protected TestFiles() { Directory.CreateDirectory(Folder); }

        public virtual void Dispose() { Directory.Delete(Folder, true); }

        /// <summary>
        /// A PDF with one page for each width given, so a page can be told by its width. Lines
        /// only: no fonts are set up here.
        /// </summary>
        protected string MakePdf(string name, int[] widths, string bookmark = null, bool compress = true, int lines = 1)
        {
            string path = Path.Combine(Folder, name);
            using (var document = new PdfDocument())
            {
                document.Options.NoCompression = !compress;
                document.Options.CompressContentStreams = compress;
                foreach (int width in widths)
                {
                    PdfPage page = document.AddPage();
                    page.Width = XUnit.FromPoint(width);
                    page.Height = XUnit.FromPoint(400);
                    using (XGraphics graphics = XGraphics.FromPdfPage(page))
                        for (int i = 0; i < lines; i++)
                            graphics.DrawLine(XPens.Black, 10, 10 + i % 300, width - 10, 20 + i % 300);
                }
                if (bookmark != null) document.Outlines.Add(bookmark, document.Pages[0], true);
                document.Save(path);
            }
            return path;
        }

        /// <summary>Read from the catalog: PDFsharp's ViewerPreferences fails on a document it has read.</summary>
        protected static string PrintScaling(PdfDocument document)
        {
            return document.Internals.Catalog.Elements.GetDictionary("/ViewerPreferences").Elements.GetName("/PrintScaling");
        }

        protected static List<int> Widths(PdfDocument document)
        {
            var widths = new List<int>();
            foreach (PdfPage page in document.Pages) widths.Add((int)Math.Round(page.Width.Point));
            return widths;
        }
    }

    /// <summary>
    /// Copies a key under HKEY_CURRENT_USER with everything below it, and puts it back as it was
    /// on Dispose (or removes it, when it wasn't there).
    /// </summary>
    internal sealed class RegistryBackup : IDisposable
    {
        private readonly string _path;
        private readonly Node _saved;

        public RegistryBackup(string path)
        {
            _path = path;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                _saved = key == null ? null : new Node(key);
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_path, false);
            if (_saved == null) return;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(_path)) _saved.Write(key);
        }

        private sealed class Node
        {
            private readonly List<Tuple<string, object, RegistryValueKind>> _values = new List<Tuple<string, object, RegistryValueKind>>();
            private readonly Dictionary<string, Node> _children = new Dictionary<string, Node>();

            public Node(RegistryKey key)
            {
                foreach (string name in key.GetValueNames())
                    _values.Add(Tuple.Create(name, key.GetValue(name), key.GetValueKind(name)));
                foreach (string name in key.GetSubKeyNames())
                    using (RegistryKey child = key.OpenSubKey(name)) _children[name] = new Node(child);
            }

            public void Write(RegistryKey key)
            {
                foreach (var value in _values) key.SetValue(value.Item1, value.Item2, value.Item3);
                foreach (var child in _children)
                    using (RegistryKey sub = key.CreateSubKey(child.Key)) child.Value.Write(sub);
            }
        }
    }
}
