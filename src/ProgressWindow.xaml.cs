/*
 * Collects files handed to the window, at start and later by other selections, waits a short
 * settle delay, then runs a batch on a dedicated STA worker thread. In Convert mode each Word,
 * Excel or PowerPoint file becomes its own PDF. In Combine mode each file becomes a temporary PDF,
 * and these are merged into one output in the order chosen in the Order dialog. The UI thread owns
 * the item list and every dialog, and the worker reaches them only through OnUi and Finish, which
 * block on Dispatcher.Invoke. Calls run in this order: AddFiles restarts the timer, StartBatch
 * asks its questions and starts WorkerMain, and BatchFinished is posted back. A named mutex makes
 * concurrent windows take turns with Office.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace BrisaRel
{
    public partial class ProgressWindow : Window
    {
        // Selecting several files from the right-click menu may start one process per file.
        // Waiting this long for the batch to settle keeps them in one list.
        private static readonly TimeSpan CollectDelay = TimeSpan.FromMilliseconds(700);

        // Results of a finished batch are cleared when new files arrive, but not within
        // this time after the batch ended.
        private static readonly TimeSpan SameRunWindow = TimeSpan.FromSeconds(3);

        /// <summary>
        /// Fixed for the window's lifetime; it picks the Convert or Combine path in nearly every
        /// method below.
        /// </summary>
        private readonly BatchMode _mode;
        /// <summary>
        /// The list the window shows, touched only on the UI thread. Finished items stay in it,
        /// flagged FromEarlierBatch, until ClearEarlierResults removes them.
        /// </summary>
        private readonly ObservableCollection<ConversionItem> _items = new ObservableCollection<ConversionItem>();
        /// <summary>
        /// Its IsEnabled state also drives the "Collecting files" text and the Cancel caption in
        /// UpdateSummary.
        /// </summary>
        private readonly DispatcherTimer _collectTimer;
        /// <summary>
        /// Replaced with a fresh load at each StartBatch; the worker reads this snapshot for the
        /// whole batch.
        /// </summary>
        private AppSettings _settings = AppSettings.Load();

        /// <summary>
        /// Kept so the next batch's worker can Join it before touching Office.
        /// </summary>
        private Thread _worker;
        /// <summary>
        /// True from StartBatch until the batch ends. While it is true, AddFiles does not restart
        /// the collect timer. In Convert mode TakeNext clears it, and in Combine mode BatchFinished
        /// does.
        /// </summary>
        private bool _working;
        private bool _closing;
        /// <summary>
        /// Volatile because OnClosing sets it on the UI thread while the worker polls it in
        /// WaitForOffice, TakeNext and CombineConverted.
        /// </summary>
        private volatile bool _cancelRequested;
        /// <summary>
        /// A null choice with _excelSkipped false means not asked yet. Null with _excelSkipped true
        /// means the user declined, so every workbook in the batch is skipped.
        /// </summary>
        private ExcelSheetChoice _excelChoice;
        private bool _excelSkipped;
        /// <summary>
        /// Set only by AskForFolder, which runs only in Convert mode, so in a Combine window it
        /// stays null.
        /// </summary>
        private string _askedFolder;
        /// <summary>
        /// The newest delivered PDF; it enables the Open folder button and is what OpenOutputFolder
        /// selects.
        /// </summary>
        private string _lastOutput;

        /// <summary>
        /// Non-null only while the Order dialog is shown. AddFiles then hands new files to it, and
        /// StartBatch refuses to start.
        /// </summary>
        private CombineDialog _combineDialog;
        private List<ConversionItem> _combineItems;       // the order the user chose
        private string _combineOutput;
        private string _combineResult;                    // set when the batch is over
        private bool _combineComplete;                    // every file was combined

        /// <summary>
        /// Restarted in BatchFinished and read by ClearEarlierResults. It is not running before the
        /// first batch ends.
        /// </summary>
        private readonly Stopwatch _batchEnded = new Stopwatch();

        internal ProgressWindow(BatchMode mode, string[] files)
        {
            InitializeComponent();

            _mode = mode;
            Title = mode == BatchMode.Combine ? Brand.CombineCommand : Brand.ConvertCommand;
            Links.Topic = mode == BatchMode.Combine ? "combine" : "convert";
            FileList.ItemsSource = _items;

            _collectTimer = new DispatcherTimer { Interval = CollectDelay };
            // StartBatch stops the timer first, so each restart leads to exactly one tick.
            _collectTimer.Tick += delegate { StartBatch(); };

            // The initial files are added before the window loads, which starts the collect timer
            // straight away.
            AddFiles(files);

            // The callback marshals to the UI thread itself, so it works whichever thread calls
            // it.
            Loaded += delegate { BatchPipe.Listen(_mode, AcceptFromOtherProcess); };
        }

        // Called when a later right-click sends another selection.
        private bool AcceptFromOtherProcess(string[] files)
        {
            try
            {
                // Invoke blocks the caller until the UI thread has added the files, so the
                // returned bool really tells the sender whether its files were taken.
                return Dispatcher.Invoke(delegate
                {
                    // _closing is set in OnClosing, so a window that is shutting down sends the
                    // files back to the sender.
                    if (_closing) return false;       // too late — the caller starts its own batch

                    AddFiles(files);
                    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                    Activate();
                    return true;
                });
            }
            catch (Exception)
            {
                // Any failure to reach the UI thread is reported as not accepted.
                return false;                         // the window is gone; start our own batch
            }
        }

        private void AddFiles(IEnumerable<string> files)
        {
            // A new batch from the right-click menu, started while the window is still open.
            if (!_working && _combineDialog == null) ClearEarlierResults();

            var accepted = new List<ConversionItem>();

            foreach (string file in files)
            {
                string path;
                // GetFullPath normalises each path so the duplicate check compares absolute paths;
                // a path it rejects is dropped silently.
                try { path = Path.GetFullPath(file); }
                catch (Exception) { continue; }

                // Comparison is case-insensitive, so "C:\A.docx" and "c:\a.DOCX" count as the same
                // pending file.
                if (_items.Any(i => i.IsPending && string.Equals(i.SourcePath, path, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var item = new ConversionItem(path);
                bool combining = _mode == BatchMode.Combine;

                // Rejected files are still listed, as Skipped with a reason; only accepted ones go
                // to the Order dialog.
                if (item.Kind == FileKind.Unsupported)
                    item.SetState(ItemState.Skipped, combining ? "not a Word, Excel, PowerPoint or PDF file" : "not a Word, Excel or PowerPoint file");
                else if (item.Kind == FileKind.Pdf && !combining)
                    item.SetState(ItemState.Skipped, "already a PDF");
                else
                    accepted.Add(item);

                _items.Add(item);
            }

            // Files arriving during the Order dialog stay Waiting, and PrepareCombine picks them
            // up when the dialog closes.
            if (_combineDialog != null)
                _combineDialog.Add(accepted);          // also shows in the Order dialog
            else if (!_working)
            {
                // Stop then Start restarts the interval: selections arriving at 0 ms and 500 ms
                // start the batch at 1200 ms.
                _collectTimer.Stop();
                _collectTimer.Start();   // give other selections a moment to arrive
            }

            UpdateSummary();
        }

        // Removes the report of a previous batch run from this same window.
        // Skipped for a few seconds after a batch ends.
        private void ClearEarlierResults()
        {
            // Files arriving 2 s after a batch ended join its report; files arriving 5 s after
            // clear it first.
            if (_batchEnded.IsRunning && _batchEnded.Elapsed < SameRunWindow) return;

            var earlier = _items.Where(i => i.FromEarlierBatch).ToList();
            if (earlier.Count == 0) return;

            foreach (var item in earlier)
                _items.Remove(item);

            // Reset so Open folder and the combine summary do not refer to removed items.
            _lastOutput = null;
            _combineResult = null;
        }

        // The settings are read afresh at the start of every batch, so a change made through
        // "Settings…" applies to the next run without closing this window.
        private void StartBatch()
        {
            _collectTimer.Stop();
            // A running batch or an open Order dialog owns the list; any Waiting items are taken
            // later.
            if (_working || _combineDialog != null) return;

            // Leftovers from a previous run of this same window are removed,
            // so each batch is counted on its own.
            ClearEarlierResults();

            // Only Waiting items form the batch; finished and skipped items are never re-run.
            var waiting = _items.Where(i => i.State == ItemState.Waiting).ToList();
            if (waiting.Count == 0) { UpdateSummary(); return; }

            _settings = AppSettings.Load();
            // Per-batch answers are reset so every batch asks afresh.
            _cancelRequested = false;
            _excelChoice = null;
            _excelSkipped = false;

            if (_mode == BatchMode.Combine)
            {
                // PrepareCombine shows a modal dialog, during which more files may arrive.
                if (!PrepareCombine(waiting)) { NothingToRun(); return; }
                // From here on the batch is exactly the dialog's list, in its order.
                waiting = _combineItems;               // the order chosen in the Order dialog
            }

            // Set before the folder and Excel dialogs, so files arriving during them join this
            // batch and do not restart the timer.
            _working = true;
            UpdateSummary();

            // Ask where to save before anything else is asked.
            if (_mode == BatchMode.Convert && _settings.OutputLocation == OutputLocation.Ask
                && !AskForFolder(waiting))
            {
                // Re-queried from _items so files that arrived while the folder picker was open
                // are cancelled too.
                foreach (var item in _items.Where(i => i.State == ItemState.Waiting).ToList())
                    item.SetState(ItemState.Cancelled, null);
                _working = false;
                NothingToRun();
                return;
            }

            // Asked on the UI thread now; the worker's later call to GetExcelChoice returns the
            // cached answer.
            if (waiting.Any(i => i.Kind == FileKind.Excel))
                GetExcelChoice();                      // ask before the worker is busy

            // Captured before _worker is overwritten; the new thread joins it first.
            var previous = _worker;
            _worker = new Thread(() => WorkerMain(previous)) { Name = "Converter" };
            // STA, because RetryMessageFilter and the Office converter are used on this thread,
            // and COM message filters work only in single-threaded apartments.
            _worker.SetApartmentState(ApartmentState.STA);
            _worker.Start();
        }

        private void NothingToRun()
        {
            // Called when a batch ends before the worker starts, for example when the user cancels
            // a dialog.
            UpdateSummary();

            // If every file was cancelled or skipped, there is nothing left to show.
            if (_items.All(i => i.State == ItemState.Cancelled || i.State == ItemState.Skipped))
                Close();
        }

        // Asks once for the destination folder of the whole batch.
        private bool AskForFolder(List<ConversionItem> batch)
        {
            // For example, 4 files give "Where to save the 4 PDFs".
            string title = batch.Count == 1 ? "Where to save the PDF" : "Where to save the " + batch.Count + " PDFs";
            // Starts in the first file's folder; null means the picker was cancelled.
            _askedFolder = FolderPicker.Show(this, title, Path.GetDirectoryName(batch[0].SourcePath));
            return _askedFolder != null;
        }

        // Asks for the order and the output file in the Order dialog.
        // Returns false if there is nothing to combine.
        private bool PrepareCombine(List<ConversionItem> waiting)
        {
            // Without the library nothing can be combined, so every waiting file fails with that
            // reason.
            if (!PdfCombiner.IsAvailable)
            {
                foreach (var item in waiting)
                    item.SetState(ItemState.Failed, "PdfSharp.dll is missing from the program folder.");
                return false;
            }

            var dialog = new CombineDialog(waiting, SuggestCombineOutput(waiting[0]), AddFiles) { Owner = this };
            // Set before ShowDialog so AddFiles, UpdateSummary and StartBatch all see that the
            // dialog is open.
            _combineDialog = dialog;
            UpdateSummary();
            bool ok = dialog.ShowDialog() == true;
            // Cleared whatever the dialog's result, so later files go back to the collect timer.
            _combineDialog = null;

            // The files still waiting include any that arrived while the Order dialog was open.
            var left = _items.Where(i => i.State == ItemState.Waiting).ToList();

            if (!ok)
            {
                // Cancelling the dialog cancels every waiting file, including those added while it
                // was open.
                foreach (var item in left) item.SetState(ItemState.Cancelled, null);
                return false;
            }

            _combineItems = dialog.Files;
            _combineOutput = dialog.OutputPath;
            _combineResult = null;
            _combineComplete = false;

            // Files the user removed in the Order dialog are not combined.
            foreach (var item in left.Except(_combineItems))
                item.SetState(ItemState.Skipped, "removed from the list");

            // The window lists the files in the order that is being used.
            foreach (var item in _combineItems) { _items.Remove(item); _items.Add(item); }

            return true;
        }

        private string SuggestCombineOutput(ConversionItem first)
        {
            // The folder comes from the settings, because _askedFolder is never set in Combine
            // mode.
            string folder = OutputFolderFor(first.SourcePath);
            string path = Path.Combine(folder, "Combined.pdf");

            // Gives Combined.pdf, then Combined (2).pdf, Combined (3).pdf and so on, up to the
            // first free name.
            int number = 2;
            while (File.Exists(path))
            {
                path = Path.Combine(folder, "Combined (" + number + ").pdf");
                number++;
            }
            return path;
        }

        // Asks once per batch, on the UI thread.
        // The answer is remembered when the user asks for it.
        private ExcelSheetChoice GetExcelChoice()
        {
            // Returns the cached choice, or null after a skip, without asking again in the same
            // batch.
            if (_excelChoice != null || _excelSkipped) return _excelChoice;

            // A fixed mode in the settings builds the choice without a dialog.
            if (_settings.ExcelMode != ExcelSheetMode.Ask)
            {
                _excelChoice = new ExcelSheetChoice(_settings.ExcelMode, _settings.ExcelSheetNumber);
                return _excelChoice;
            }

            // Counts pending workbooks in the whole list, including any added after the batch
            // began.
            int workbooks = _items.Count(i => i.IsPending && i.Kind == FileKind.Excel);
            var dialog = new ExcelSheetsDialog(workbooks, _settings.ExcelSheetNumber) { Owner = this };

            if (dialog.ShowDialog() == true)
            {
                _excelChoice = dialog.Choice;
                if (dialog.Remember)
                {
                    // Loads the stored settings afresh and changes only the Excel fields, so the
                    // batch snapshot is not written back; the sheet number is saved only for Nth.
                    var saved = AppSettings.Load();
                    saved.ExcelMode = _excelChoice.Mode;
                    if (_excelChoice.Mode == ExcelSheetMode.Nth)
                        saved.ExcelSheetNumber = _excelChoice.SheetNumber;
                    saved.Save();
                }
            }
            else
                _excelSkipped = true;

            return _excelChoice;
        }

        private void WorkerMain(Thread previous)
        {
            // The previous batch (a second right-click) must not still be using Word or Excel.
            previous?.Join();

            // Registered for this thread and revoked in the finally block below.
            RetryMessageFilter.Register();
            OfficeConverter converter = null;
            Mutex office = null;

            // Destinations written in this batch, so two sources with the same name in different
            // folders do not overwrite each other.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            try
            {
                ConversionItem item;

                // TakeNext runs on the UI thread, marks the item Converting and returns null when
                // nothing is Waiting, which ends the loop.
                while ((item = OnUi(TakeNext)) != null)
                {
                    try
                    {
                        // PDFs reach the worker only in Combine mode, because Convert mode lists
                        // them as Skipped.
                        if (item.Kind == FileKind.Pdf)
                        {
                            TakePdf(item);
                            continue;
                        }

                        // Office handles one document at a time. When several windows
                        // convert at the same time, they take turns through this mutex.
                        if (office == null && (office = WaitForOffice()) == null)
                        {
                            // The next TakeNext sees _cancelRequested and cancels every remaining
                            // file.
                            Finish(item, ItemState.Cancelled, null);
                            continue;
                        }

                        // Created lazily, so a batch made only of PDFs never starts Office.
                        if (converter == null)
                            converter = new OfficeConverter(_settings);

                        ConvertItem(converter, item, written);
                    }
                    catch (ConversionException ex)
                    {
                        // Each item's failure is caught here, so the loop goes on with the next
                        // file.
                        Finish(item, ItemState.Failed, ex.Message);
                    }
                    catch (System.Runtime.InteropServices.COMException ex)
                    {
                        Finish(item, ItemState.Failed, Describe(ex));
                    }
                    catch (Exception ex)
                    {
                        Finish(item, ItemState.Failed, ex.Message);
                    }
                }

                // Other windows may be waiting for Office; let them convert while
                // this window assembles its own PDF.
                ReleaseOffice(ref converter, ref office);

                if (_mode == BatchMode.Combine)
                    CombineConverted();
            }
            finally
            {
                ReleaseOffice(ref converter, ref office);
                RetryMessageFilter.Revoke();
                // Posted without waiting; this worker may still be ending when BatchFinished runs,
                // and the next worker joins it.
                Dispatcher.BeginInvoke(new Action(BatchFinished));
            }
        }

        private Mutex WaitForOffice()
        {
            // The "Local\" prefix shares the mutex among windows in the same session; it is
            // created without being owned.
            var mutex = new Mutex(false, "Local\\BrisaRel.Office");
            try
            {
                // Polls every 250 ms, so a close request can end the wait.
                while (!mutex.WaitOne(250))
                {
                    if (_cancelRequested) { mutex.Dispose(); return null; }
                }
            }
            catch (AbandonedMutexException) { }   // the previous holder closed without releasing
            return mutex;
        }

        private static void ReleaseOffice(ref OfficeConverter converter, ref Mutex office)
        {
            converter?.Dispose();
            converter = null;

            if (office != null)
            {
                // Always runs on the worker thread that acquired the mutex, as ReleaseMutex
                // requires.
                office.ReleaseMutex();
                office.Dispose();
                office = null;
            }
        }

        // Also marks the next file as Converting, on the UI thread.
        private ConversionItem TakeNext()
        {
            // Combine walks the chosen order; Convert walks _items, including files added during
            // the batch.
            var all = _mode == BatchMode.Combine ? (IEnumerable<ConversionItem>)_combineItems : _items;
            // Cancelling every Waiting item makes FirstOrDefault find none, so the worker stops
            // after the current file.
            if (_cancelRequested)
                foreach (var item in all.Where(i => i.State == ItemState.Waiting).ToList())
                    item.SetState(ItemState.Cancelled, null);

            var next = all.FirstOrDefault(i => i.State == ItemState.Waiting);

            if (next == null)
            {
                // Clearing _working in the same UI step that finds nothing left means a file
                // arriving just after restarts the timer. Combine keeps _working until
                // BatchFinished, because combining still follows.
                if (_mode == BatchMode.Convert) _working = false;
            }
            else
                next.SetState(ItemState.Converting, null);

            UpdateSummary();
            return next;
        }

        // A PDF the user added is copied, so it is not affected if the original changes
        // before it is combined, and checked before it is used.
        private void TakePdf(ConversionItem item)
        {
            // Existence is checked when the file is processed, not when it was added.
            if (!File.Exists(item.SourcePath))
                throw new ConversionException("The file no longer exists.");

            string temp = OfficeConverter.NewTempFile();
            try
            {
                File.Copy(item.SourcePath, temp, true);
                PdfCombiner.Check(temp);
            }
            catch
            {
                // On any copy or check failure the temp copy is deleted, and WorkerMain reports
                // the item as Failed.
                OfficeConverter.Discard(temp);
                throw;
            }

            // Assigned only after the check succeeds; CombineConverted deletes it in its finally
            // block.
            item.TempPdf = temp;
            Finish(item, ItemState.Done, "Ready");
        }

        private void ConvertItem(OfficeConverter converter, ConversionItem item, HashSet<string> written)
        {
            if (!File.Exists(item.SourcePath))
                throw new ConversionException("The file no longer exists.");

            ExcelSheetChoice choice = null;
            if (item.Kind == FileKind.Excel)
            {
                // Normally returns the answer cached by StartBatch; otherwise the dialog is shown
                // on the UI thread.
                choice = OnUi(GetExcelChoice);
                if (choice == null)
                {
                    Finish(item, ItemState.Skipped, "Excel workbooks were skipped");
                    return;
                }
            }

            // Combine keeps the temp PDF for CombineConverted; shrinking is left to
            // PdfCombiner.Combine.
            if (_mode == BatchMode.Combine)
            {
                item.TempPdf = converter.ConvertToTemp(item.SourcePath, item.Kind, choice);
                Finish(item, ItemState.Done, "Converted");
                return;
            }

            // Decide first, so a declined file is not converted for nothing.
            string destination = ChooseDestination(item.SourcePath, written);
            if (destination == null)
            {
                Finish(item, ItemState.Skipped, "a PDF with this name already exists");
                return;
            }

            string temp = converter.ConvertToTemp(item.SourcePath, item.Kind, choice);

            // Slimmed returns whichever file is kept and discards the other.
            if (_settings.ShrinkPdfs)
                temp = Slimmed(temp);

            OfficeConverter.Deliver(temp, destination);
            // Recorded only after delivery, so a failed delivery does not reserve the name.
            written.Add(destination);
            item.OutputPath = destination;
            Finish(item, ItemState.Done, null);
        }

        // Returns the new PDF when it ended up smaller; otherwise the original, untouched —
        // so a conversion that cannot be made smaller is never degraded for nothing.
        private static string Slimmed(string pdf)
        {
            // Shrinking needs the same library as combining.
            if (!PdfCombiner.IsAvailable) return pdf;

            string slim = OfficeConverter.NewTempFile();
            try
            {
                PdfShrinker.ShrinkFile(pdf, slim);
                // A 2,000,000-byte PDF slimmed to 1,500,000 is kept; one that grows to 2,100,000
                // is discarded. Any shrink failure also keeps the original.
                if (new FileInfo(slim).Length < new FileInfo(pdf).Length)
                {
                    OfficeConverter.Discard(pdf);
                    return slim;
                }
            }
            catch (Exception) { }

            OfficeConverter.Discard(slim);
            return pdf;
        }

        // The folder the user was asked for, or the one the settings give for this source.
        private string OutputFolderFor(string source)
        {
            // In Ask mode with a picked folder that folder wins; otherwise the settings decide per
            // source.
            if (_settings.OutputLocation == OutputLocation.Ask && _askedFolder != null)
                return _askedFolder;

            return _settings.FolderFor(source);
        }

        // Returns null when this PDF is declined, so the conversion can be skipped.
        private string ChooseDestination(string source, HashSet<string> written)
        {
            string folder = OutputFolderFor(source);
            string baseName = Path.GetFileNameWithoutExtension(source);

            // Two selected files can share a name when they are in different folders.
            string firstChoice = Path.Combine(folder, baseName + ".pdf");
            // A name already written in this batch always goes to a numbered name, whatever
            // ExistingFile says. Otherwise a free name or Overwrite keeps it, and Skip declines.
            if (!written.Contains(firstChoice))
            {
                if (!File.Exists(firstChoice) || _settings.ExistingFile == ExistingFileAction.Overwrite)
                    return firstChoice;
                if (_settings.ExistingFile == ExistingFileAction.Skip)
                    return null;
            }

            // For Report.docx with Report.pdf present this gives Report (2).pdf, or Report (3).pdf
            // if (2) exists or was written. Rising numbers end the loop.
            int number = 2;
            while (true)
            {
                string candidate = Path.Combine(folder, baseName + " (" + number + ").pdf");
                if (!File.Exists(candidate) && !written.Contains(candidate))
                    return candidate;
                number++;
            }
        }

        // Runs on the worker thread once every file has been converted to its own PDF.
        private void CombineConverted()
        {
            // The usable parts in chosen order; failed, cancelled and skipped items, such as
            // declined workbooks, are not among them.
            var parts = _combineItems.Where(i => i.State == ItemState.Done && i.TempPdf != null).ToList();
            // For example, 5 chosen files with 4 usable parts give 1 missing.
            int missing = _combineItems.Count - parts.Count;

            try
            {
                // Cancellation is checked before the user is asked anything.
                if (_cancelRequested)
                {
                    _combineResult = "Cancelled — no combined PDF was created.";
                    SetParts(parts, ItemState.Cancelled, null);
                    return;
                }

                if (parts.Count == 0)
                {
                    _combineResult = "Nothing was combined — none of the files could be converted.";
                    return;
                }

                // The question is shown on the UI thread and defaults to No.
                if (missing > 0 && !OnUi(() => ConfirmIncomplete(missing)))
                {
                    _combineResult = "Not combined — " + Count(missing, "file") + " could not be converted.";
                    SetParts(parts, ItemState.Skipped, "not combined");
                    return;
                }

                // The merge goes to a temp draft, so the chosen output is only handed to Deliver
                // after Combine succeeds.
                string draft = OfficeConverter.NewTempFile();
                CombineResult result;
                try
                {
                    result = PdfCombiner.Combine(
                        parts.Select(p => p.TempPdf).ToList(),
                        parts.Select(p => Path.GetFileNameWithoutExtension(p.SourcePath)).ToList(),
                        draft,
                        _settings.ShrinkPdfs);
                }
                catch { OfficeConverter.Discard(draft); throw; }

                long size = new FileInfo(draft).Length;
                OfficeConverter.Deliver(draft, _combineOutput);

                // Page counts are indexed in step with parts below.
                int[] pages = result.PageCounts;
                _combineResult = "Combined " + Count(parts.Count, "file") + " into " + Path.GetFileName(_combineOutput) +
                                 " (" + Count(pages.Sum(), "page") + ", " + Size(size) + ")" +
                                 (missing > 0 ? " — " + Count(missing, "file") + " left out" : "") +
                                 ((_settings.ShrinkPdfs && !result.Shrunk) ? " — the size could not be reduced" : "");

                OnUi(() =>
                {
                    // Page counts of 3, 1 and 2 give "pages 1–3", "page 4" and "pages 5–6".
                    int first = 1;
                    for (int i = 0; i < parts.Count; i++)
                    {
                        int last = first + pages[i] - 1;
                        parts[i].OutputPath = _combineOutput;
                        parts[i].SetState(ItemState.Done, last > first ? "Combined — pages " + first + "–" + last
                                                                        : "Combined — page " + first);
                        first = last + 1;
                    }
                    _lastOutput = _combineOutput;
                    // True only when no file was left out; BatchFinished uses it for
                    // CloseWhenDone.
                    _combineComplete = missing == 0;
                    return true;
                });
            }
            catch (Exception ex)
            {
                _combineResult = "The combined PDF could not be created: " + ex.Message;
                SetParts(parts, ItemState.Failed, "not combined");
            }
            finally
            {
                // Every temp PDF is removed whether combining succeeded, was declined, cancelled
                // or failed.
                foreach (var item in _combineItems)
                {
                    if (item.TempPdf != null) OfficeConverter.Discard(item.TempPdf);
                    item.TempPdf = null;
                }
            }
        }

        private bool ConfirmIncomplete(int missing)
        {
            // For example, "1 file of 5 could not be converted (see the list)."
            string message = Count(missing, "file") + " of " + _combineItems.Count + " could not be converted (see the list)." +
                             "\n\nCombine the others anyway?";

            return MessageBox.Show(this, message, Title, MessageBoxButton.YesNo,
                                   MessageBoxImage.Exclamation, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        private void SetParts(List<ConversionItem> parts, ItemState state, string message)
        {
            OnUi(() => { foreach (var item in parts) item.SetState(state, message); return true; });
        }

        /// <summary>
        /// Count(1, "file") gives "1 file"; Count(0, "file") and Count(3, "file") give "0 files"
        /// and "3 files".
        /// </summary>
        private static string Count(int number, string noun) => number + " " + noun + (number == 1 ? "" : "s");

        private static string Size(long bytes)
        {
            // 2,621,440 bytes give "2.5 MB"; 300,000 give "292 KB" by integer division; 500 give
            // "1 KB" because of the Max.
            return bytes >= 1048576L ? (bytes / 1048576.0).ToString("0.0") + " MB"
                                     : Math.Max(1L, bytes / 1024L) + " KB";
        }

        private void Finish(ConversionItem item, ItemState state, string message)
        {
            // Blocks the worker until the UI has the new state; _lastOutput moves only when a file
            // was actually written.
            OnUi(() =>
            {
                item.SetState(state, message);
                if (state == ItemState.Done && item.OutputPath != null) _lastOutput = item.OutputPath;
                UpdateSummary();
                return true;
            });
        }

        private static string Describe(System.Runtime.InteropServices.COMException ex)
        {
            // A null message is treated as empty.
            string message = (ex.Message ?? "").Trim();

            if (message.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                return "The file is password-protected.";

            // Generic COM text is replaced by the error code as eight hex digits.
            if (message.Length == 0 || message.StartsWith("Exception from HRESULT", StringComparison.OrdinalIgnoreCase))
                return "Office could not process this file (error 0x" + ex.ErrorCode.ToString("X8") + ").";

            // Line breaks are flattened so the reason fits one list row.
            return message.Replace("\r", " ").Replace("\n", " ");
        }

        // ------------------------------------------------------------------ UI thread

        private T OnUi<T>(Func<T> function) => Dispatcher.Invoke(function);

        private void BatchFinished()
        {
            // Convert clears _working in TakeNext.
            if (_mode == BatchMode.Combine) _working = false;    // convert updates this in TakeNext
            // Returns when a newer batch has already set _working again, so this stale call
            // changes nothing.
            if (_working) return;

            // Everything finished so far belongs to an earlier batch from now on.
            foreach (var item in _items.Where(i => i.State != ItemState.Waiting))
                item.FromEarlierBatch = true;

            // Opens the SameRunWindow during which new files do not clear this report.
            _batchEnded.Restart();

            UpdateSummary();

            // A close deferred by OnClosing now succeeds, because _working is false.
            if (_closing) { Close(); return; }

            // Files that arrived while this batch was running start a new one.
            if (_items.Any(i => i.State == ItemState.Waiting))
            {
                _collectTimer.Stop();
                _collectTimer.Start();
                return;
            }

            bool complete = _mode == BatchMode.Combine ? _combineComplete
                                                       : _items.All(i => i.State == ItemState.Done);

            // Not after a cancel, and only when something was written.
            if (_settings.OpenFolderWhenDone && _lastOutput != null && !_cancelRequested)
                OpenOutputFolder();

            if (_settings.CloseWhenDone && complete)
                Close();
        }

        private void UpdateSummary()
        {
            int total = _items.Count;
            int done = _items.Count(i => i.State == ItemState.Done);
            int failed = _items.Count(i => i.State == ItemState.Failed);
            int skipped = _items.Count(i => i.State == ItemState.Skipped || i.State == ItemState.Cancelled);
            int finished = done + failed + skipped;

            // The fraction of items with a final state, from 0 to 1.
            Progress.Value = total == 0 ? 0 : (double)finished / total;

            OpenFolderButton.IsEnabled = _lastOutput != null;
            CloseButton.Content = (_working || _collectTimer.IsEnabled || _combineDialog != null) ? "Cancel" : "Close";

            // The checks run in priority order, and the first that matches sets the text.
            if (_closing || (_cancelRequested && _working))
            {
                SummaryText.Text = "Stopping after the current file…";
                return;
            }

            if (_combineDialog != null)
            {
                SummaryText.Text = "Choose the order of the files and where to save the combined PDF.";
                return;
            }

            if (_working && finished < total)
            {
                // For example, 2 of 5 finished gives "Converting 3 of 5…".
                SummaryText.Text = "Converting " + (finished + 1) + " of " + total + "…";
                return;
            }

            // Reached when every listed item is finished but the batch still runs, as while parts
            // are combined.
            if (_working)
            {
                SummaryText.Text = "Combining…";
                return;
            }

            if (_collectTimer.IsEnabled)
            {
                SummaryText.Text = "Collecting files… (" + total + ")";
                return;
            }

            if (_mode == BatchMode.Combine && _combineResult != null)
            {
                SummaryText.Text = _combineResult;
                return;
            }

            // For example, "3 of 5 converted, 1 failed, 1 skipped"; cancelled items count as
            // skipped.
            string summary = done + " of " + total + " converted";
            if (failed > 0) summary += ", " + failed + " failed";
            if (skipped > 0) summary += ", " + skipped + " skipped";
            SummaryText.Text = summary;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A running batch defers the close: the worker cancels the remaining files and
            // BatchFinished calls Close once it ends.
            if (_working)
            {
                e.Cancel = true;         // the running file is left to finish
                _cancelRequested = true;
                _closing = true;
                CloseButton.IsEnabled = false;
                UpdateSummary();
            }
            else
            {
                // Also makes AcceptFromOtherProcess refuse further files.
                _closing = true;
                _collectTimer.Stop();
            }
            base.OnClosing(e);
        }

        private void OpenFolderButton_Click(object sender, RoutedEventArgs e) => OpenOutputFolder();

        private void OpenOutputFolder()
        {
            // "/select," opens Explorer with the file highlighted.
            if (_lastOutput != null && File.Exists(_lastOutput))
                Process.Start("explorer.exe", "/select,\"" + _lastOutput + "\"");
        }

        private void FileList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var item = FileList.SelectedItem as ConversionItem;
            // In Combine mode every part's OutputPath is the combined PDF, so double-clicking any
            // part opens it.
            if (item != null && item.State == ItemState.Done && File.Exists(item.OutputPath))
                Process.Start(item.OutputPath);
        }
    }
}
