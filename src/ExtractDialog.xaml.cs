using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace BrisaRel
{
    /// <summary>Asks which pages to pull out of the opened PDF, and where to save them.</summary>
    public partial class ExtractDialog : Window
    {
        /// <summary>
        /// Read once when the dialog opens, so a change saved in the settings window while this one
        /// is open only applies to the next dialog.
        /// </summary>
        private readonly AppSettings _settings = AppSettings.Load();
        private readonly string _source;
        private readonly PdfExtractor _pdf;
        /// <summary>
        /// True only while a write runs on the worker thread. OnClosing refuses to close while it
        /// is set.
        /// </summary>
        private bool _working;
        /// <summary>
        /// The last file actually delivered by the current or latest attempt. It stays null if
        /// every page was skipped.
        /// </summary>
        private string _lastOutput;

        /// <summary>
        /// Takes ownership of pdf: it is disposed when this window closes, so the caller must not
        /// use it afterwards.
        /// </summary>
        internal ExtractDialog(string source, PdfExtractor pdf)
        {
            InitializeComponent();
            Title = Brand.ExtractCommand;
            _source = source;
            _pdf = pdf;
            PromptText.Text = Path.GetFileName(source) + " has "
                              + Count(pdf.PageCount) + ".";
            FolderBox.Text = _settings.FolderFor(source);

            // Typing a page range most often means that, so don't make the user find the radio first.
            Loaded += delegate { PagesBox.Focus(); };

            // Closing can come from the window's X or from Alt+F4 as well as from the buttons, so the
            // source is released here rather than only on the paths that saved something.
            Closed += delegate { _pdf.Dispose(); };
        }

        private static string Count(int pages)
        {
            return pages == 1 ? "1 page" : pages + " pages";
        }

        // One PDF comes out for a list or range of pages; separate PDFs, one per page, is the opposite
        // and needs no range at all — permitting that combination only invites it being picked by accident.
        private void PagesBox_GotFocus(object sender, RoutedEventArgs e) { SomeRadio.IsChecked = true; }

        private void Pages_Changed(object sender, RoutedEventArgs e)
        {
            if (OneFileRadio == null) return;   // The first call arrives while the radios are still being read.
            // Choosing all pages forces separate PDFs. Going back to a page list re-enables One
            // PDF but leaves Separate checked.
            bool all = AllRadio.IsChecked == true;
            OneFileRadio.IsEnabled = !all;
            if (all) SeparateRadio.IsChecked = true;
        }

        private void Browse_Click(object sender, RoutedEventArgs e)
        {
            // Null means the picker was cancelled, so the typed folder stays.
            string chosen = FolderPicker.Show(this, "Folder for the extracted pages", FolderBox.Text.Trim());
            if (chosen != null) FolderBox.Text = chosen;
        }

        // There's no Word string or Excel sheet here to carry a bad thing to the user for a second look
        // the way the other dialogs do, so the message, the dialog and the returned false are the feedback.
        private bool Invalid(string message, Control control)
        {
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            control.Focus();
            return false;
        }

        private async void Extract_Click(object sender, RoutedEventArgs e)
        {
            List<int> pages;
            try
            {
                pages = AllRadio.IsChecked == true
                            ? Enumerable.Range(1, _pdf.PageCount).ToList()
                            : PageList.Parse(PagesBox.Text, _pdf.PageCount);
            }
            catch (ConversionException ex) { Invalid(ex.Message, PagesBox); return; }

            string folder = FolderBox.Text.Trim();
            try
            {
                // Absolute rather than relative: the work runs on another thread, and a failure has to be
                // able to say exactly where the pages were (not) saved.
                if (!Path.IsPathRooted(folder)) throw new ArgumentException();
                // For example, C:\Docs\..\Out becomes C:\Out.
                folder = Path.GetFullPath(folder);
            }
            catch (Exception ex) when (ex is ArgumentException || ex is NotSupportedException || ex is PathTooLongException)
            {
                Invalid("Enter the full path of the folder to save in, for example C:\\Documents.", FolderBox);
                return;
            }

            // Read here because the worker thread can't touch the radio buttons.
            bool separate = SeparateRadio.IsChecked == true;
            SetWorking(true);
            try
            {
                // Created on the UI thread, so each report is posted back to it. The count is the
                // position in the selection, so pages 5 and 9 show as 1 of 2 and 2 of 2.
                var progress = new Progress<int>(done => StatusText.Text = "Extracting page " + done + " of " + pages.Count + "…");
                // Whatever the worker throws is rethrown here at the await.
                StatusText.Text = await Task.Run(() => separate ? WriteSeparate(pages, folder, progress)
                                                                : WriteOne(pages, folder));
            }
            catch (Exception ex)
            {
                StatusText.Text = "The pages could not be extracted: " + ex.Message;
                return;
            }
            finally { SetWorking(false); }

            // _lastOutput is set on the worker thread but only read here, once the await has
            // returned.
            OpenFolderButton.IsEnabled = _lastOutput != null;
            if (_lastOutput == null) return;
            if (_settings.OpenFolderWhenDone) OpenOutputFolder();
            // The finally above has already cleared _working, so OnClosing lets this close go
            // through.
            if (_settings.CloseWhenDone) Close();
        }

        private void SetWorking(bool working)
        {
            _working = working;
            PagesGroup.IsEnabled = OutputGroup.IsEnabled = ExtractButton.IsEnabled = CloseButton.IsEnabled = !working;
            if (working)
            {
                // Pointing this at the file that was there before would keep the button saying where the
                // last success went for as long as it takes to find out the next attempt didn't happen.
                _lastOutput = null;
                OpenFolderButton.IsEnabled = false;
            }
            // Re-enabled by the caller only once it knows whether there is a file to point at.
        }

        private string WriteOne(List<int> pages, string folder)
        {
            string pageList = PageList.Format(pages);
            // Pages 1, 2, 3 and 7 give "pages 1-3,7". A list whose formatted form is longer than
            // 40 characters is only counted, as "12 pages", to keep the file name short.
            string label = pages.Count == 1 ? "page " + pageList
                           : pageList.Length <= 40 ? "pages " + pageList
                           : pages.Count + " pages";
            string destination = Destination(folder, label);
            // Null here only under the Skip setting.
            if (destination == null) return "Nothing was saved: " + NameFor(label) + " already exists.";
            Write(pages, destination);
            return "Saved " + Count(pages.Count) + " as " + Path.GetFileName(destination) + ".";
        }

        private string WriteSeparate(List<int> pages, string folder, IProgress<int> progress)
        {
            // Zero-padded so they sort into page order in any file listing.
            int width = _pdf.PageCount.ToString().Length;
            int written = 0, skipped = 0;
            for (int i = 0; i < pages.Count; i++)
            {
                // Reported before the page is written, so the status names the page in progress.
                progress.Report(i + 1);
                // With a 120-page source the width is 3, so page 7 is named "page 007".
                string destination = Destination(folder, "page " + pages[i].ToString().PadLeft(width, '0'));
                if (destination == null) { skipped++; continue; }
                Write(new[] { pages[i] }, destination);
                written++;
            }

            string left = skipped == 0 ? "" : " " + skipped + (skipped == 1 ? " already existed and was skipped." : " already existed and were skipped.");
            if (written == 0) return "Nothing was saved." + left;
            return "Saved " + Count(written) + " as " + (written == 1 ? "a PDF" : "separate PDFs")
                   + " in " + folder + "." + left;
        }

        private string NameFor(string label)
        {
            // Report.pdf with the label "pages 1-3" gives "Report - pages 1-3.pdf".
            return Path.GetFileNameWithoutExtension(_source) + " - " + label + ".pdf";
        }

        // Null means the file is there and the settings say not to save over it.
        private string Destination(string folder, string label)
        {
            string name = Path.Combine(folder, NameFor(label));
            // Under Overwrite the existing name is returned, and Write then replaces that file.
            if (!File.Exists(name) || _settings.ExistingFile == ExistingFileAction.Overwrite) return name;
            if (_settings.ExistingFile == ExistingFileAction.Skip) return null;

            // A new name rather than a failed save: picking pages out of the same PDF twice shouldn't mean
            // the second result is lost.
            for (int n = 2; ; n++)
            {
                // If "Report - page 2.pdf" is taken, this tries "Report - page 2 (2).pdf", then
                // (3) and so on. The loop ends at the first free name.
                name = Path.Combine(folder, Path.GetFileNameWithoutExtension(NameFor(label)) + " (" + n + ").pdf");
                if (!File.Exists(name)) return name;
            }
        }

        // Whatever is already out there is only replaced once the whole file exists, so a failed
        // extraction doesn't cost the user the pages they had.
        private void Write(IEnumerable<int> pages, string destination)
        {
            string result = OfficeConverter.NewTempFile();
            // Only a failed write discards the temporary file, and the exception still reaches the
            // caller.
            try { _pdf.Write(pages, result); }
            catch { OfficeConverter.Discard(result); throw; }
            OfficeConverter.Deliver(result, destination);
            // Set only after Deliver returns, so it only names a destination that Deliver
            // completed for.
            _lastOutput = destination;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e) { OpenOutputFolder(); }

        private void OpenOutputFolder()
        {
            // The file rather than the folder, so Explorer shows where it went and isn't at the mercy of
            // whatever location the window remembers between opens.
            if (_lastOutput != null && File.Exists(_lastOutput))
                Process.Start("explorer.exe", "/select,\"" + _lastOutput + "\"");
        }

        private void Close_Click(object sender, RoutedEventArgs e) { Close(); }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Pages are still being written into the temporary file, which would then be handed over
            // half-finished as if it were complete.
            if (_working) e.Cancel = true;
            base.OnClosing(e);
        }
    }
}
