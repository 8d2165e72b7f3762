using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
namespace BrisaRel
{
    /// <summary>
    /// Renders a single document to PDF through the Microsoft Office applications on this machine. All COM objects
    /// must be used and released from the thread that created them.
    ///
    /// All calls are late-bound (the C# dynamic type), so this works against any installed Office version without a
    /// per-version interop assembly.
    /// </summary>
    internal sealed class OfficeConverter : IDisposable
    {
        private const string NoPassword = "~no-password~";

        private const int MsoTrue = -1;
        private const int MsoFalse = 0;
        private const int MsoAutomationSecurityForceDisable = 3;   // block macros and add-ins during a headless run
        private const int XlSheetVisible = -1;

        private const int WdExportFormatPdf = 17;   // WdExportFormat is a Word enum and is not defined in Excel
        private const int XlTypePdf = 0;
        private const int PpFixedFormatTypePdf = 2;
        private const int PpFixedFormatIntentPrint = 2;

        /// <summary>The folder that holds the conversion temporaries.</summary>
        private static readonly string TempFolder = Path.Combine(Path.GetTempPath(), "BrisaRel");

        private readonly AppSettings _settings;
        private readonly string _defaultPrinter;
        private readonly bool _hasPdfPrinter;

        // Created on demand and kept — one headless instance per kind, reused for every conversion.
        private dynamic _word, _excel, _powerPoint;
        private bool _excelPrinterSelected;
        private string _excelPrinterName = Printers.PdfPrinter;

        public OfficeConverter(AppSettings settings)
        {
            _settings = settings;
            _defaultPrinter = Printers.GetDefault();
            _hasPdfPrinter = Printers.Exists(Printers.PdfPrinter);

            if (Printing && !_hasPdfPrinter)
                throw new ConversionException(
                    "The \"Microsoft Print to PDF\" printer is not installed. Turn it on under Windows Features and try again.");
        }

        private bool Printing => _settings.PdfMethod == PdfMethod.Print;

        /// <summary>Converts the document into a temporary PDF and returns its path. The caller owns the temporary
        /// from the moment this returns — it must be handed to <see cref="Deliver"/> or deleted.</summary>
        public string ConvertToTemp(string source, FileKind kind, ExcelSheetChoice excelChoice)
        {
            var pdf = NewTempFile();

            try
            {
                try
                {
                    Convert(source, kind, pdf, excelChoice);
                }
                catch (COMException ex) when (IsServerGone(ex))
                {
                    // The application died mid-conversion and its proxy cannot be used again. Take a new one.
                    Abandon(kind);
                    // A partly written file from the failed attempt is removed before the second
                    // attempt writes to the same path.
                    Discard(pdf);
                    Convert(source, kind, pdf, excelChoice);
                }

                // Printing only hands the job to the spooler, so the file may still be growing
                // when PrintOut returns; exporting writes it before returning.
                if (Printing)
                    WaitForPdf(pdf);

                return pdf;
            }
            catch
            {
                Discard(pdf);
                throw;
            }
        }

        /// <summary>A new temporary PDF path inside the converter's own temporary folder, which is created if needed.</summary>
        public static string NewTempFile()
        {
            Directory.CreateDirectory(TempFolder);
            return Path.Combine(TempFolder, Guid.NewGuid().ToString("N") + ".pdf");
        }

        /// <summary>Copies the temporary PDF to its destination and deletes the temporary, whether the copy worked or not.</summary>
        public static void Deliver(string temp, string destination)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(temp, destination, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new ConversionException($"Cannot write the PDF (is it open in another program?): {ex.Message}");
            }
            finally
            {
                Discard(temp);
            }
        }

        public static void Discard(string path)
        {
            try { File.Delete(path); } catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
        }

        private void Convert(string source, FileKind kind, string pdf, ExcelSheetChoice excelChoice)
        {
            switch (kind)
            {
                case FileKind.Word: ConvertWord(source, pdf); break;
                case FileKind.Excel: ConvertExcel(source, pdf, excelChoice); break;
                case FileKind.PowerPoint: ConvertPowerPoint(source, pdf); break;
                default: throw new ConversionException("Not a Word, Excel or PowerPoint file.");
            }
        }

        private void ConvertWord(string source, string pdf)
        {
            if (_word == null)
            {
                _word = Start("Word.Application", "Word");
                _word.Visible = false;
                _word.DisplayAlerts = 0;   // wdAlertsNone
                // No add-in or macro needs to run for a background conversion.
                TrySet(() => _word.AutomationSecurity = MsoAutomationSecurityForceDisable);

                if (_hasPdfPrinter)
                {
                    // Select the PDF printer in this instance; DoNotSetAsSysDefault leaves the system default alone.
                    _word.WordBasic.FilePrintSetup(Printer: Printers.PdfPrinter, DoNotSetAsSysDefault: 1);
                    // Selecting a printer in Word can still change the system default, so the
                    // user's default is put back straight away.
                    RestoreDefaultPrinter();
                }
            }

            dynamic doc = _word.Documents.Open(
                FileName: source,
                ConfirmConversions: false,
                ReadOnly: true,
                AddToRecentFiles: false,
                PasswordDocument: NoPassword,
                NoEncodingDialog: true);

            try
            {
                if (Printing)
                    // Background must be off so that PrintOut returns only once the job has been handed over.
                    doc.PrintOut(Background: false, PrintToFile: true, Copies: 1, OutputFileName: pdf);
                else
                    doc.ExportAsFixedFormat(
                        OutputFileName: pdf,
                        ExportFormat: WdExportFormatPdf,
                        OpenAfterExport: false);
            }
            finally
            {
                doc.Close(SaveChanges: 0);
            }
        }

        private void ConvertExcel(string source, string pdf, ExcelSheetChoice choice)
        {
            if (_excel == null)
            {
                _excel = Start("Excel.Application", "Excel");
                _excel.Visible = false;
                _excel.DisplayAlerts = false;
                _excel.ScreenUpdating = false;
                _excel.EnableEvents = false;
                TrySet(() => _excel.AutomationSecurity = MsoAutomationSecurityForceDisable);   // block macros and add-ins
            }

            dynamic wb = _excel.Workbooks.Open(
                Filename: source,
                UpdateLinks: 0,
                ReadOnly: true,
                Password: NoPassword,
                IgnoreReadOnlyRecommended: true,
                AddToMru: false);

            try
            {
                // Excel can fail to export when it has no usable printer, so the PDF printer is
                // selected once before the first export.
                if (!Printing)
                    SelectExcelPrinter();

                // Visible sheets only, in workbook order.
                var visible = new List<dynamic>();
                var sheets = wb.Sheets;
                // Sheets is a one-based COM collection, so the loop runs from 1 to Count
                // inclusive.
                for (int i = 1, n = (int)sheets.Count; i <= n; i++)
                {
                    dynamic sheet = sheets[i];
                    if ((int)sheet.Visible == XlSheetVisible)
                        visible.Add(sheet);
                }

                // Hidden and very hidden sheets are already excluded here, so "All" prints only
                // visible sheets with content.
                if (choice.Mode == ExcelSheetMode.All)
                {
                    // Sheets with nothing on them are left out.
                    visible.RemoveAll(IsEmptySheet);
                    if (visible.Count == 0)
                        throw new ConversionException("The workbook has nothing to print.");
                    // Sheets with differing print qualities can come out of a whole-workbook print
                    // as separate jobs, so the qualities are made equal first.
                    if (Printing)
                        AlignPrintQuality(visible);
                    ExcelOutput(wb, pdf);
                }
                else
                {
                    // Index is one-based and counts visible sheets only; for example SheetNumber 2
                    // with a hidden first sheet picks the third sheet in the workbook.
                    var index = choice.Mode == ExcelSheetMode.First ? 1 : choice.SheetNumber;
                    if (index > visible.Count)
                        throw new ConversionException(
                            $"Sheet {index} does not exist — the workbook has {visible.Count} visible sheet" +
                            (visible.Count == 1 ? "." : "s."));
                    // An empty chosen sheet is reported rather than printed, unlike "All", where
                    // empty sheets are silently dropped.
                    if (IsEmptySheet(visible[index - 1]))
                        throw new ConversionException($"Sheet {index} is empty — nothing to print.");

                    ExcelOutput(visible[index - 1], pdf);
                }
            }
            finally
            {
                wb.Close(SaveChanges: false);
            }
        }

        /// <summary>Points this Excel instance at the PDF printer, once. If Excel rejects the plain printer name, the
        /// name with its port is tried instead and kept for the later print calls.</summary>
        private void SelectExcelPrinter()
        {
            if (_excelPrinterSelected || !_hasPdfPrinter) return;
            // Set before the attempt so that a failed selection is not retried on every later
            // export.
            _excelPrinterSelected = true;

            try
            {
                _excel.ActivePrinter = _excelPrinterName;
            }
            catch (COMException) when (_excelPrinterName == Printers.PdfPrinter &&
                                       Printers.ExcelNameWithPort(Printers.PdfPrinter) != null)
            {
                // Some drivers reject being named without their port (see Printers.ExcelNameWithPort).
                _excelPrinterName = Printers.ExcelNameWithPort(Printers.PdfPrinter);
                TrySet(() => _excel.ActivePrinter = _excelPrinterName);
            }
        }

        /// <summary>Writes a workbook or a single sheet to the PDF, either by exporting it or by printing it to the PDF
        /// printer. A rejected printer name is retried once with the name including its port.</summary>
        private void ExcelOutput(dynamic target, string pdf)
        {
            // Export is used whenever printing is off, even though the PDF printer may also have
            // been selected.
            if (!Printing)
                target.ExportAsFixedFormat(
                    Type: XlTypePdf,
                    Filename: pdf,
                    IncludeDocProperties: true,
                    IgnorePrintAreas: false,
                    OpenAfterPublish: false);
            else
                try
                {
                    target.PrintOut(Copies: 1, Preview: false, ActivePrinter: _excelPrinterName,
                        PrintToFile: true, PrToFileName: pdf);
                }
                catch (COMException) when (_excelPrinterName == Printers.PdfPrinter &&
                                           Printers.ExcelNameWithPort(Printers.PdfPrinter) != null)
                {
                    _excelPrinterName = Printers.ExcelNameWithPort(Printers.PdfPrinter);
                    target.PrintOut(Copies: 1, Preview: false, ActivePrinter: _excelPrinterName,
                        PrintToFile: true, PrToFileName: pdf);
                }
        }

        /// <summary>True for a sheet with no non-empty cells and no shapes. Any failure counts as not empty, so the
        /// sheet is kept.</summary>
        private bool IsEmptySheet(dynamic sheet)
        {
            try
            {
                // CountA returns a double through late binding; a sheet counts as empty only when
                // it has neither filled cells nor shapes.
                return (double)_excel.WorksheetFunction.CountA(sheet.Cells) == 0
                    && (int)sheet.Shapes.Count == 0;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>When the sheets do not all share the same print quality, sets every one of them to 600. Any
        /// failure leaves the workbook as it is.</summary>
        private static void AlignPrintQuality(List<dynamic> sheets)
        {
            // A single sheet cannot have mixed qualities, so there is nothing to align.
            if (sheets.Count < 2) return;

            try
            {
                string first = null;
                bool mixed = false;

                // The key is compared as a string so that scalar and array PrintQuality values
                // (for example 600 and {600, 600}) can be told apart without comparing COM
                // variants directly.
                foreach (dynamic sheet in sheets)
                {
                    string key = QualityKey(sheet.PageSetup.PrintQuality);
                    if (first == null)
                        first = key;
                    else if (key != first)
                    {
                        mixed = true;
                        break;
                    }
                }

                if (!mixed) return;

                foreach (dynamic sheet in sheets)
                    sheet.PageSetup.PrintQuality = 600;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>A comparable key for a PrintQuality value, which is either a single value or an array of values.</summary>
        private static string QualityKey(dynamic quality)
        {
            var array = quality as Array;
            if (array == null)
                return System.Convert.ToString(quality);

            var key = new StringBuilder();
            foreach (dynamic part in array)
                key.Append(part).Append('x');
            return key.ToString();
        }

        private void ConvertPowerPoint(string source, string pdf)
        {
            if (_powerPoint == null)
                _powerPoint = Start("PowerPoint.Application", "PowerPoint");

            // ReadOnly, Untitled, WithWindow
            dynamic pres = _powerPoint.Presentations.Open(
                source + "::" + NoPassword + "::",
                MsoTrue,
                MsoFalse,
                MsoFalse);

            try
            {
                int slideCount = (int)pres.Slides.Count;
                if (slideCount == 0)
                    throw new ConversionException("The presentation has no slides.");

                var options = pres.PrintOptions;
                // The setting is applied to both paths as the hidden-slides flag.
                int hiddenSlides = _settings.PowerPointHiddenSlides ? MsoTrue : MsoFalse;

                if (!Printing)
                {
                    // The range covers every slide, from 1 to slideCount.
                    var range = options.Ranges.Add(1, slideCount);
                    pres.ExportAsFixedFormat(
                        Path: pdf,
                        FixedFormatType: PpFixedFormatTypePdf,
                        Intent: PpFixedFormatIntentPrint,
                        FrameSlides: (int)options.FrameSlides,
                        HandoutOrder: (int)options.HandoutOrder,
                        OutputType: _settings.PowerPointOutputType,
                        PrintHiddenSlides: hiddenSlides,
                        PrintRange: range,
                        RangeType: 1);   // ppPrintAll
                }
                else
                {
                    // Background must be off so that PrintOut returns only once the job has been handed over.
                    options.PrintInBackground = MsoFalse;
                    options.ActivePrinter = Printers.PdfPrinter;
                    options.RangeType = 1;   // print all slides
                    options.OutputType = _settings.PowerPointOutputType;
                    options.PrintHiddenSlides = hiddenSlides;
                    pres.PrintOut(PrintToFile: pdf, Copies: 1);
                }
            }
            finally
            {
                pres.Close();
                // PowerPoint's PrintOut with ActivePrinter may change the system default printer,
                // so it is restored after each presentation.
                RestoreDefaultPrinter();
            }
        }

        private static object Start(string progId, string name)
        {
            var type = Type.GetTypeFromProgID(progId);
            if (type == null) throw new ConversionException($"Microsoft {name} is not installed.");
            // Start throws a ConversionException, so a missing or broken Office application is
            // reported as a conversion failure rather than a raw COM error.
            try { return Activator.CreateInstance(type); }
            catch (COMException ex) { throw new ConversionException($"Microsoft {name} could not be started: {ex.Message}"); }
        }

        /// <summary>Runs an optional step whose failure must never fail a conversion.</summary>
        private static void TrySet(Action action)
        {
            try { action(); } catch (Exception) { }
        }

        private static bool IsServerGone(COMException ex)
        {
            // The HRESULT is compared as unsigned so the constants can be written in their usual
            // hex form.
            var hr = (uint)ex.ErrorCode;
            // RPC_E_SERVERFAULT, RPC_E_DISCONNECTED, RPC_S_SERVER_UNAVAILABLE, RPC_S_CALL_FAILED
            return hr == 0x80010105u || hr == 0x80010108u || hr == 0x800706BAu || hr == 0x800706BEu;
        }

        private void Abandon(FileKind kind)
        {
            // Any kind other than Word or Excel clears the PowerPoint instance.
            if (kind == FileKind.Word) _word = null;
            else if (kind == FileKind.Excel) { _excel = null; _excelPrinterSelected = false; }
            else _powerPoint = null;
        }

        /// <summary>Puts the user's default printer back if an Office application changed it. Cheap to call
        /// repeatedly.</summary>
        private void RestoreDefaultPrinter()
        {
            // A null default, when there was no default printer at start, is never restored.
            if (_defaultPrinter != null && Printers.GetDefault() != _defaultPrinter)
                Printers.SetDefault(_defaultPrinter);
        }

        /// <summary>Waits until the printer has finished writing the file: its size must be unchanged across two
        /// readings 50 ms apart, and both readings must show a PDF header and trailer. Fails when no file has appeared
        /// after 60 seconds, or when the size has not changed for 120 seconds without the file being complete.</summary>
        private static void WaitForPdf(string path)
        {
            var giveUp = Stopwatch.StartNew();
            long last = -1;
            bool settled = false;

            while (true)
            {
                // Stays -1 when the file does not exist yet or cannot be opened, which the checks
                // below read as "no file yet".
                long size = -1;
                bool complete = false;

                try
                {
                    // The printer may still hold the file open for writing, so the read must share
                    // write and delete access or it would fail while the job runs.
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
                    {
                        size = file.Length;
                        // Files of 16 bytes or less are never treated as complete, whatever they
                        // contain.
                        complete = size > 16 && HasPdfHeaderAndTrailer(file);
                    }
                }
                catch (IOException) { }

                // A size change means the printer is still writing, so the wait restarts and the
                // file must again be seen complete on two readings in a row before it is accepted.
                if (size != last)
                {
                    last = size;
                    giveUp.Restart();   // measure time since the last change
                    settled = false;
                }
                else if (complete && settled)
                {
                    return;
                }

                // Completion is only trusted when it was already seen on the previous reading at
                // the same size, which gives the two matching readings 50 ms apart.
                settled = complete;

                // A size of -1 means the file could not be opened yet; after 60 seconds without a
                // file the printer is taken to have produced nothing.
                if (size < 0 && giveUp.ElapsedMilliseconds > 60_000)
                    throw new ConversionException("The printer did not produce a PDF.");
                if (giveUp.ElapsedMilliseconds > 120_000)
                    throw new ConversionException("The printer did not finish writing the PDF.");

                Thread.Sleep(50);
            }
        }

        /// <summary>True when the file starts with a PDF header and its last 1024 bytes hold the end-of-file marker.</summary>
        private static bool HasPdfHeaderAndTrailer(FileStream file)
        {
            var header = new byte[5];
            if (file.Read(header, 0, 5) != 5 || Encoding.ASCII.GetString(header) != "%PDF-")
                return false;

            // A file shorter than 1024 bytes is read whole; the seek is relative to the end so the
            // tail always ends at the last byte.
            var tail = new byte[(int)Math.Min(1024, file.Length)];
            file.Seek(-tail.Length, SeekOrigin.End);
            int read = file.Read(tail, 0, tail.Length);
            return Encoding.ASCII.GetString(tail, 0, read).Contains("%%EOF");
        }

        public void Dispose()
        {
            TrySet(() =>
            {
                // Each Quit runs in its own TrySet so that a dead or hung application does not
                // stop the others from being shut down.
                if (_word != null)
                    _word.Quit(SaveChanges: 0);
            });

            TrySet(() =>
            {
                if (_excel != null)
                    _excel.Quit();
            });

            TrySet(() =>
            {
                // Leave PowerPoint running if it holds other presentations or has been made visible.
                if (_powerPoint != null && (int)_powerPoint.Presentations.Count == 0 && (int)_powerPoint.Visible == 0)
                    _powerPoint.Quit();
            });

            // The fields are cleared before collection so the proxies have no remaining references
            // and can be finalized.
            _word = _excel = _powerPoint = null;

            // Release the COM proxies now so that the Office processes can exit.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForPendingFinalizers();

            // Runs last so that any change made by an application while quitting is also undone.
            RestoreDefaultPrinter();
        }
    }
}
