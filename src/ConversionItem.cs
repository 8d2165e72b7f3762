/*
 * Holds one source file's conversion state for a bound list row. The path and its kind are fixed
 * at construction, while SetState replaces the state and message together and raises
 * PropertyChanged with a null name, so every displayed property is read again. StatusText and
 * ToolTip are computed from that pair on each read, so they need no notifications of their own.
 */
using System.ComponentModel;

namespace BrisaRel
{
    /// <summary>One dropped file and its conversion status, shown by a row in the list.</summary>
    internal sealed class ConversionItem : INotifyPropertyChanged
    {
        private ItemState _state;
        private string _message;

        public ConversionItem(string sourcePath)
        {
            SourcePath = sourcePath;
            // Kind is computed once here; an unknown extension or a name starting with ~$ gives
            // FileKind.Unsupported.
            Kind = FileTypes.KindOf(sourcePath);
        }

        public string SourcePath { get; }
        public FileKind Kind { get; }
        public string FileName { get { return System.IO.Path.GetFileName(SourcePath); } }

        public string OutputPath { get; set; }
        public bool FromEarlierBatch { get; set; }
        public string TempPdf { get; set; }

        public ItemState State { get { return _state; } }
        /// <summary>
        /// Waiting and Converting count as pending; Done, Cancelled, Skipped and Failed do not.
        /// </summary>
        public bool IsPending { get { return _state == ItemState.Waiting || _state == ItemState.Converting; } }

        public string StatusText
        {
            get
            {
                switch (_state)
                {
                    case ItemState.Waiting: return "Waiting";
                    case ItemState.Converting: return "Converting…";
                    // Done shows the message when one was passed, otherwise plain "Done".
                    case ItemState.Done: return _message ?? "Done";
                    case ItemState.Cancelled: return "Cancelled";
                    case ItemState.Skipped: return "Skipped — " + _message;
                    // Failed and any other state land here; with a null message the text simply
                    // ends after the dash.
                    default: return "Failed — " + _message;
                }
            }
        }

        public string ToolTip
        {
            // Done points at the output, Failed and Skipped at their reason, and the other states
            // at the source path.
            get { return _state == ItemState.Done ? OutputPath : _state == ItemState.Failed || _state == ItemState.Skipped ? StatusText : SourcePath; }
        }

        public void SetState(ItemState state, string message = null)
        {
            _state = state;
            _message = message;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>Per-file failure with a short reason fit for a list row and a status line.</summary>
    internal sealed class ConversionException : System.Exception
    {
        public ConversionException(string message) : base(message) { }
    }
}
