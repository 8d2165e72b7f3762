/*
 * Lets the user check, order and trim the files for one combined PDF and choose where it goes. The
 * rows are FileRow wrappers around ConversionItem, kept in an ObservableCollection that the list
 * shows. They can be sorted by natural name, date or size, or moved by hand, which drops the
 * column sort. Rows taken out with Remove are kept aside and come back if the same path is picked
 * again. New paths are handed to the caller's callback, and Add appends items. Combine checks the
 * output path, adds ".pdf" and asks before replacing a file, then sets OutputPath and closes with
 * DialogResult true, after which Files gives the final order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace BrisaRel
{
    /// <summary>
    /// The list of files to combine: order with buttons, remove what is
    /// not wanted, sort by a column, set the name of the combined PDF in
    /// the same window, Enter combines.
    /// </summary>
    public partial class CombineDialog : Window
    {
        /// <summary>
        /// The list's ItemsSource; its order at any moment is the order Files returns.
        /// </summary>
        private readonly ObservableCollection<FileRow> _rows = new ObservableCollection<FileRow>();
        /// <summary>
        /// Rows taken out by Remove, kept so that picking the same path again in Add files restores
        /// the existing row instead of sending the path to the callback.
        /// </summary>
        private readonly List<FileRow> _removed = new List<FileRow>();
        private readonly Action<IEnumerable<string>> _addFiles;
        /// <summary>
        /// The path accepted in the Save dialog, which has its own overwrite prompt; Combine skips
        /// its Replace question only when the final path equals this one, ignoring case.
        /// </summary>
        private string _overwriteConfirmed;
        /// <summary>
        /// Header of the active sort column, or null once the order has been set by hand; Add and
        /// Add files re-sort only while it is set.
        /// </summary>
        private GridViewColumnHeader _sortedBy;
        private bool _ascending = true;

        /// <param name="files">The selection that opened the dialog, in Explorer order.</param>
        /// <param name="suggestedOutput">Full path suggestion for the combined PDF.</param>
        /// <param name="addFiles">How "Add files" hands new files back to the flow.</param>
        internal CombineDialog(IEnumerable<ConversionItem> files, string suggestedOutput,
            Action<IEnumerable<string>> addFiles)
        {
            InitializeComponent();
            Title = Brand.CombineCommand;
            _addFiles = addFiles;

            FileList.ItemsSource = _rows;
            foreach (ConversionItem item in files)
                _rows.Add(new FileRow(item));
            // The rows are sorted by name at once, so the dialog opens in natural name order
            // rather than in the order passed in.
            _sortedBy = NameHeader;
            Sort();
            OutputBox.Text = suggestedOutput;
            FileList.SelectedIndex = 0;
            Refresh();
        }

        /// <summary>The files in the order given.</summary>
        internal List<ConversionItem> Files => _rows.Select(r => r.Item).ToList();

        /// <summary>The full path of the PDF to create. Null until Combine.</summary>
        internal string OutputPath { get; private set; }

        /// <summary>
        /// Appends rows and re-sorts only under an active column sort, so a hand-made order is kept
        /// with the new files at its end.
        /// </summary>
        internal void Add(IEnumerable<ConversionItem> files)
        {
            foreach (ConversionItem item in files)
                _rows.Add(new FileRow(item));
            if (_sortedBy != null)
                Sort();
            Refresh();
        }

        // --- Buttons ---------------------------------------------------

        private void AddFiles_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Add files to combine",
                Multiselect = true,
                Filter = "Word, Excel, PowerPoint and PDF files|"
                    + Pattern(FileTypes.OfficeExtensions.Concat(new[] { FileTypes.PdfExtension }))
                    + "|Word documents|" + Pattern(FileTypes.ExtensionsOf(FileKind.Word))
                    + "|Excel workbooks|" + Pattern(FileTypes.ExtensionsOf(FileKind.Excel))
                    + "|PowerPoint presentations|" + Pattern(FileTypes.ExtensionsOf(FileKind.PowerPoint))
                    + "|PDF files|" + Pattern(FileTypes.ExtensionsOf(FileKind.Pdf)),
            };
            // Starting folder for the Open dialog: the selected row, else the first row, else a
            // removed one, so it still works after every row was removed.
            FileRow anchor = FileList.SelectedItem as FileRow ?? _rows.FirstOrDefault() ?? _removed.FirstOrDefault();
            string folder = anchor == null ? null : Path.GetDirectoryName(anchor.FullPath);
            if (folder != null && Directory.Exists(folder))
                dialog.InitialDirectory = folder;
            if (dialog.ShowDialog(this) != true)
                return;

            // A file removed from the list earlier comes back as it was,
            // everything else is handed to the flow.
            List<string> fresh = new List<string>();
            foreach (string file in dialog.FileNames)
            {
                // Paths are matched ignoring case, as Windows paths are.
                FileRow back = _removed.FirstOrDefault(r => string.Equals(r.FullPath, file, StringComparison.OrdinalIgnoreCase));
                if (back == null)
                    fresh.Add(file);
                else
                {
                    _removed.Remove(back);
                    _rows.Add(back);
                }
            }
            if (fresh.Count > 0)
                _addFiles(fresh);
            if (_sortedBy != null)
                Sort();
            Refresh();

            // Select and show the first of the added files, wherever it
            // ended up in the list.
            FileRow added = _rows.FirstOrDefault(r =>
                dialog.FileNames.Contains(r.FullPath, StringComparer.OrdinalIgnoreCase));
            if (added != null)
            {
                FileList.SelectedItem = added;
                FileList.ScrollIntoView(added);
            }
        }

        /// <summary>
        /// For example ".docx" and ".pdf" give "*.docx;*.pdf".
        /// </summary>
        private static string Pattern(IEnumerable<string> extensions)
            => string.Join(";", extensions.Select(e => "*" + e));

        private void Refresh()
        {
            PromptText.Text = _rows.Count == 1
                ? "1 file will be saved as one PDF:"
                : $"{_rows.Count} files will be combined into one PDF, in this order:";
            int i = FileList.SelectedIndex;
            UpButton.IsEnabled = i > 0;
            // Down stays off on the last row: with 3 rows and index 2 selected, 2 < 2 is false.
            DownButton.IsEnabled = i >= 0 && i < _rows.Count - 1;
            RemoveButton.IsEnabled = i >= 0;
        }

        private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();

        // --- Sorting and sizing ----------------------------------------

        private void Header_Click(object sender, RoutedEventArgs e)
        {
            // Only headers with a Tag count; the Tag holds the caption that ShowSortArrow writes
            // the arrow after.
            if (!(e.OriginalSource is GridViewColumnHeader header) || header.Tag == null)
                return;                                   // the padding of the last column, not a header
            // Clicking the same header flips the direction; a new header starts ascending for Name
            // but descending for Modified and Size, so the newest or largest files come first.
            _ascending = header == _sortedBy ? !_ascending : header == NameHeader;
            _sortedBy = header;
            Sort();
        }

        /// <summary>
        /// Clearing the collection drops the selection, so it is saved first and set again after
        /// the rows are re-added.
        /// </summary>
        private void Sort()
        {
            var current = FileList.SelectedItem;
            var sorted = _rows.ToList();
            sorted.Sort(Compare);
            _rows.Clear();
            foreach (FileRow row in sorted)
                _rows.Add(row);
            FileList.SelectedItem = current;
            ShowSortArrow();
        }

        /// <summary>
        /// Null dates or sizes, from files that could not be read, compare below any value, so they
        /// come first ascending and last descending.
        /// </summary>
        private int Compare(FileRow a, FileRow b)
        {
            int byName = StrCmpLogicalW(a.Name, b.Name);
            int byColumn = _sortedBy == ModifiedHeader ? Nullable.Compare(a.Modified, b.Modified)
                         : _sortedBy == SizeHeader ? Nullable.Compare(a.Size, b.Size)
                         : byName;
            if (!_ascending)
                byColumn = -byColumn;
            // The name tie-break is not reversed: sorted by size descending, two 4 KB files still
            // appear in ascending name order.
            return byColumn != 0 ? byColumn : byName;     // ties in name order, never shuffling
        }

        private void ShowSortArrow()
        {
            foreach (GridViewColumnHeader header in new[] { NameHeader, ModifiedHeader, SizeHeader })
                header.Content = (string)header.Tag + (header == _sortedBy ? (_ascending ? "  ▴" : "  ▾") : "");
        }

        /// <summary>
        /// With a 600 wide list, 140 and 80 wide columns and a 17 wide scroll bar, the name gets
        /// 600-140-80-17-10 = 353; at 100 or less it keeps its width.
        /// </summary>
        private void FileList_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The name widens and narrows with the window, the rest keeps its width.
            double free = FileList.ActualWidth - ModifiedColumn.Width - SizeColumn.Width
                        - SystemParameters.VerticalScrollBarWidth - 10;
            if (free > 100)
                NameColumn.Width = free;
        }

        // --- Order -----------------------------------------------------

        private void Up_Click(object sender, RoutedEventArgs e) => MoveSelected(-1);
        private void Down_Click(object sender, RoutedEventArgs e) => MoveSelected(+1);

        private void MoveSelected(int by)
        {
            int i = FileList.SelectedIndex;
            // Up on the first row and Down on the last row do nothing.
            if (i < 0 || i + by < 0 || i + by >= _rows.Count)
                return;
            _rows.Move(i, i + by);
            FileList.SelectedIndex = i + by;
            FileList.ScrollIntoView(FileList.SelectedItem);
            // Clearing the sort removes the header arrows and stops Add from undoing the hand-made
            // order.
            _sortedBy = null;                             // the order chosen by hand
            ShowSortArrow();
            Refresh();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            int i = FileList.SelectedIndex;
            if (i < 0)
                return;
            // The row moves to _removed so Add files can bring it back unchanged.
            _removed.Add(_rows[i]);
            _rows.RemoveAt(i);
            // Selection stays at the same index, or moves to the new last row; once the list is
            // empty it becomes -1 and Refresh disables the buttons.
            FileList.SelectedIndex = Math.Min(i, _rows.Count - 1);
            Refresh();
        }

        // --- Output ----------------------------------------------------

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog
            {
                Filter = "PDF files (*.pdf)|*.pdf",
                DefaultExt = ".pdf",
                OverwritePrompt = true,
            };
            // The Path calls throw ArgumentException on characters not allowed in a path, which
            // the box may hold while being typed.
            try
            {
                string current = OutputBox.Text.Trim();
                dialog.FileName = Path.GetFileName(current);
                string folder = Path.GetDirectoryName(current);
                if (Directory.Exists(folder))
                    dialog.InitialDirectory = folder;
            }
            catch (ArgumentException)
            {
                // Not a usable path while it is being typed, the suggestion will do.
            }
            if (dialog.ShowDialog(this) != true)
                return;
            OutputBox.Text = dialog.FileName;
            _overwriteConfirmed = dialog.FileName;        // the Save dialog has already asked
        }

        private void Combine_Click(object sender, RoutedEventArgs e)
        {
            // An empty list, after removing every row, cannot be combined.
            if (_rows.Count == 0)
            {
                MessageBox.Show(this, "There are no files left to combine.",
                    Title, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            string output = OutputBox.Text.Trim();
            try
            {
                // Relative names such as "Report.pdf" and folder paths ending in a separator,
                // whose file name is empty, are both rejected.
                if (!Path.IsPathRooted(output) || Path.GetFileName(output).Length == 0)
                    throw new ArgumentException();        // "PDF 29" typed over the name, for one
                // Normalises the path, so "C:\Docs\..\Out.pdf" becomes "C:\Out.pdf" before the
                // existence check and the comparison with the Save dialog's path.
                output = Path.GetFullPath(output);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException
                                       || ex is PathTooLongException)
            {
                MessageBox.Show(this, "Enter the full path of the PDF to create, for example"
                    + " C:\\Documents\\Combined.pdf.", Title, MessageBoxButton.OK, MessageBoxImage.Information);
                OutputBox.Focus();
                return;
            }
            // "C:\Out" becomes "C:\Out.pdf"; "Out.PDF" is kept as is since the test ignores case.
            if (!output.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                output += ".pdf";

            // The question defaults to No, so pressing Enter does not replace the file.
            if (File.Exists(output) && !string.Equals(output, _overwriteConfirmed, StringComparison.OrdinalIgnoreCase)
                && MessageBox.Show(this, Path.GetFileName(output) + " already exists. Replace it?",
                    Title, MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;

            // OutputPath is set only here, just before DialogResult closes the window.
            OutputPath = output;
            DialogResult = true;
        }

        // --- Natural sort, "File 2" before "File 10", like Explorer ----

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(string a, string b);
    }

    /// <summary>A file in the list: the conversion item plus what it looks like.</summary>
    internal sealed class FileRow
    {
        /// <summary>
        /// If the file is gone or cannot be read, Modified and Size stay null and show as blank.
        /// </summary>
        public FileRow(ConversionItem item)
        {
            Item = item;
            try
            {
                FileInfo info = new FileInfo(item.SourcePath);
                if (!info.Exists)
                    return;                               // departed between right-click and now
                Modified = info.LastWriteTime;
                Size = info.Length;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // Shown with what is known, the file will be reported as it is combined.
            }
        }

        public ConversionItem Item { get; }
        public string Name => Item.FileName;
        public string FullPath => Item.SourcePath;
        public DateTime? Modified { get; }
        public long? Size { get; }
        /// <summary>
        /// "g" is the short date and short time of the current culture.
        /// </summary>
        public string ModifiedText => Modified?.ToString("g") ?? "";
        /// <summary>
        /// Rounds up to whole kilobytes: 1500 bytes is 1.46 and shows as "2 KB", and an empty file
        /// shows as "0 KB".
        /// </summary>
        public string SizeText => Size == null ? "" : Math.Ceiling(Size.Value / 1024.0).ToString("N0") + " KB";
        public override string ToString() => Name;
    }
}
