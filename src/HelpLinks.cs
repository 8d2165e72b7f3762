using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace BrisaRel
{
    /// <summary>
    /// The Help and About links for the footer of each small window.
    /// Help opens the help window on the topic of the window it is in,
    /// and so does the Help command (F1).
    /// </summary>
    public partial class HelpLinks : UserControl
    {
        /// <summary>
        /// Loaded can fire again when the control re-enters a visual tree; without this flag, F1
        /// would be bound once more each time.
        /// </summary>
        private bool _f1Bound;

        public HelpLinks()
        {
            InitializeComponent();
            Loaded += (s, e) =>
            {
                // The Help command (F1), bound once, on the window this
                // strip ended up in.
                Window window = Window.GetWindow(this);
                if (_f1Bound || window == null)
                    return;
                _f1Bound = true;
                // Topic is read when F1 is pressed, so it may be set after loading.
                window.CommandBindings.Add(new CommandBinding(ApplicationCommands.Help,
                    (sender, args) => HelpWindow.Open(Topic)));
            };
        }

        /// <summary>The help topic of the window this is in, "convert" and so on.</summary>
        public string Topic { get; set; }

        private void Help_Click(object sender, RoutedEventArgs e) => HelpWindow.Open(Topic);

        private void About_Click(object sender, RoutedEventArgs e)
            => new AboutWindow { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    /// <summary>
    /// The help window, one article at a time: the list of topics, the
    /// selected article on the right. It runs as its own process, started
    /// with "/help &lt;topic&gt;"; opening help again closes the one open before.
    /// </summary>
    public partial class HelpWindow : Window
    {
        /// <summary>
        /// Only a viewer started from this process is known; help opened by another instance is not
        /// closed.
        /// </summary>
        private static Process _viewer;

        /// <summary>The articles, by topic name and heading, in reading order.</summary>
        private static readonly Topic[] Topics =
        {
            new Topic { Name = "start", Title = "Getting started" },
            new Topic { Name = "menu", Title = "The right-click menu" },
            new Topic { Name = "convert", Title = "Convert each file to PDF" },
            new Topic { Name = "combine", Title = "Combine files to PDF" },
            new Topic { Name = "extract", Title = "Extract pages from PDF" },
            new Topic { Name = "settings", Title = "Settings" },
            new Topic { Name = "answers", Title = "Questions and answers" },
        };

        internal static void Open(string topic)
        {
            try
            {
                // CloseMainWindow only asks the viewer to close and does not wait, so both may be
                // open for a moment.
                if (_viewer != null && !_viewer.HasExited)
                    _viewer.CloseMainWindow();
                _viewer?.Dispose();
                _viewer = null;
                // Runs this same program directly; a null topic gives "/help " and then the first
                // article.
                _viewer = Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location,
                    "/help " + topic) { UseShellExecute = false });
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                MessageBox.Show("Help could not be opened: " + ex.Message, Brand.Product,
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        internal HelpWindow(string topic)
        {
            InitializeComponent();
            Title = Brand.Product + " Help";
            TopicList.ItemsSource = Topics;
            Reader.AddHandler(Hyperlink.RequestNavigateEvent, new RequestNavigateEventHandler(Link_RequestNavigate));
            Select(topic);
        }

        /// <summary>Selects an article by topic name, the first one when the name is anything else.</summary>
        private void Select(string name)
        {
            // Matched without regard to case; a null or unknown name falls back to "Getting
            // started".
            TopicList.SelectedItem = Topics.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? Topics[0];
        }

        private void TopicList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!(TopicList.SelectedItem is Topic selected))
                return;

            // One FlowDocument .xaml per article under Help.
            FlowDocument document = (FlowDocument)Application.LoadComponent(
                new Uri("/" + Assembly.GetExecutingAssembly().GetName().Name
                    + ";component/Help/" + selected.Name + ".xaml", UriKind.Relative));
            // Set after loading, so every article gets the same font, size and margins whatever
            // its own file says.
            document.FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            document.FontSize = 13.5;
            document.PagePadding = new Thickness(28, 20, 28, 20);
            document.TextAlignment = TextAlignment.Left;
            Reader.Document = document;
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // A "help://topic" link moves to another article, anything else is ignored.
            if (e.Uri != null && e.Uri.IsAbsoluteUri && e.Uri.Scheme == "help")
                Select(e.Uri.Host);
            // Marked handled for every link, so the reader never navigates anywhere by itself.
            e.Handled = true;
        }

        /// <summary>One article: its topic name, which is its .xaml inside Help, and its heading.</summary>
        private sealed class Topic
        {
            /// <summary>
            /// Also the file name of the article's .xaml under Help; a name without a matching file
            /// fails when it is selected.
            /// </summary>
            public string Name { get; set; }
            public string Title { get; set; }
            public override string ToString() => Title;
        }
    }
}
