/*
 * Loads the stored settings into the controls, and on Save reads them back through validation and
 * saves them before closing. A field that fails validation keeps the window open and gets the
 * focus. The window also shows whether the right-click commands are registered. Its install and
 * uninstall buttons change the current user's registration and then refresh that status.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace BrisaRel
{
    // The settings window. Converting happens from the right-click menu - this
    // window only changes what new conversions do.
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            // Must run first: the named controls used below only exist after it.
            InitializeComponent();

            Title = Brand.Product + " — Settings";
            // The window sizes itself to its content; never let that push OK/Cancel
            // off the screen on small-screen machines.
            MaxHeight = SystemParameters.WorkArea.Height;
            MaxWidth = SystemParameters.WorkArea.Width;

            Display(AppSettings.Load());
            ShowShellStatus();
        }

        private void Display(AppSettings s)
        {
            SameFolderRadio.IsChecked = s.OutputLocation == OutputLocation.SameFolder;
            SubfolderRadio.IsChecked = s.OutputLocation == OutputLocation.Subfolder;
            FixedFolderRadio.IsChecked = s.OutputLocation == OutputLocation.FixedFolder;
            AskFolderRadio.IsChecked = s.OutputLocation == OutputLocation.Ask;
            SubfolderBox.Text = s.SubfolderName;
            FixedFolderBox.Text = s.FixedFolder;
            // The enum value is used as the item index, e.g. KeepBoth (1) selects the second
            // entry.
            ExistingCombo.SelectedIndex = (int)s.ExistingFile;

            ExcelAskRadio.IsChecked = s.ExcelMode == ExcelSheetMode.Ask;
            ExcelFirstRadio.IsChecked = s.ExcelMode == ExcelSheetMode.First;
            ExcelNthRadio.IsChecked = s.ExcelMode == ExcelSheetMode.Nth;
            ExcelAllRadio.IsChecked = s.ExcelMode == ExcelSheetMode.All;
            ExcelNumberBox.Text = s.ExcelSheetNumber.ToString();

            // Each item's Tag holds the output type as an integer string. A stored value with no
            // matching Tag shows the first item instead, so an item is always selected for
            // TryRead.
            PowerPointCombo.SelectedItem = PowerPointCombo.Items.Cast<ComboBoxItem>()
                .FirstOrDefault(i => (string)i.Tag == s.PowerPointOutputType.ToString())
                ?? PowerPointCombo.Items[0];
            HiddenSlidesBox.IsChecked = s.PowerPointHiddenSlides;

            SaveAsRadio.IsChecked = s.PdfMethod == PdfMethod.SaveAs;
            PrintRadio.IsChecked = s.PdfMethod == PdfMethod.Print;
            ShrinkBox.IsChecked = s.ShrinkPdfs;

            CloseWhenDoneBox.IsChecked = s.CloseWhenDone;
            OpenFolderBox.IsChecked = s.OpenFolderWhenDone;
        }

        // False (with a note on the offending field) when something is wrong.
        private bool TryRead(out AppSettings s)
        {
            s = new AppSettings();
            // SameFolder is the fallback when none of the other three radios is checked.
            s.OutputLocation = SubfolderRadio.IsChecked == true ? OutputLocation.Subfolder
                             : FixedFolderRadio.IsChecked == true ? OutputLocation.FixedFolder
                             : AskFolderRadio.IsChecked == true ? OutputLocation.Ask
                             : OutputLocation.SameFolder;
            s.SubfolderName = SubfolderBox.Text.Trim();
            s.FixedFolder = FixedFolderBox.Text.Trim();
            s.ExistingFile = (ExistingFileAction)ExistingCombo.SelectedIndex;

            // Empty names and names with invalid file-name characters are rejected. For example,
            // "out\pdf" fails because a backslash is not allowed, so the subfolder can only be one
            // level deep.
            if (s.OutputLocation == OutputLocation.Subfolder &&
                (s.SubfolderName.Length == 0 || s.SubfolderName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
                return Invalid("Enter a valid subfolder name.", SubfolderBox);
            // Only checked in FixedFolder mode. In other modes the box text is saved unchecked.
            if (s.OutputLocation == OutputLocation.FixedFolder && !Directory.Exists(s.FixedFolder))
                return Invalid("Choose an existing folder for the PDFs.", FixedFolderBox);

            s.ExcelMode = ExcelFirstRadio.IsChecked == true ? ExcelSheetMode.First
                        : ExcelNthRadio.IsChecked == true ? ExcelSheetMode.Nth
                        : ExcelAllRadio.IsChecked == true ? ExcelSheetMode.All
                        : ExcelSheetMode.Ask;
            // A bad or missing number only blocks saving in Nth mode. In other modes it is stored
            // as 1, e.g. "abc" with All sheets saves 1.
            if (!int.TryParse(ExcelNumberBox.Text.Trim(), out s.ExcelSheetNumber) || s.ExcelSheetNumber < 1)
            {
                if (s.ExcelMode == ExcelSheetMode.Nth)
                    return Invalid("Enter a sheet number of 1 or higher.", ExcelNumberBox);
                s.ExcelSheetNumber = 1;
            }

            // int.Parse turns the Tag back into the number that Display matched against, so each
            // Tag must be an integer string.
            s.PowerPointOutputType = int.Parse((string)((ComboBoxItem)PowerPointCombo.SelectedItem).Tag);
            s.PowerPointHiddenSlides = HiddenSlidesBox.IsChecked == true;

            s.PdfMethod = PrintRadio.IsChecked == true ? PdfMethod.Print : PdfMethod.SaveAs;
            s.ShrinkPdfs = ShrinkBox.IsChecked == true;
            s.CloseWhenDone = CloseWhenDoneBox.IsChecked == true;
            s.OpenFolderWhenDone = OpenFolderBox.IsChecked == true;
            return true;
        }

        /// <summary>
        /// Returns false so that TryRead can stop with a single "return Invalid(...)".
        /// </summary>
        private bool Invalid(string message, Control control)
        {
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            control.Focus();
            return false;
        }

        private void ShowShellStatus()
        {
            var status = ShellIntegration.GetStatus();
            switch (status)
            {
                case ShellStatus.Installed:
                case ShellStatus.InstalledForAllUsers:
                    ShellStatusText.Text =
                        "The Selnoren commands are in the right-click menu of Word, Excel, PowerPoint and PDF files. "
                        + "On Windows 11, hold Shift while right-clicking (or choose \"Show more options\").";
                    // Only this status appends the note, because the current user cannot remove an
                    // all-users registration from here.
                    if (status == ShellStatus.InstalledForAllUsers)
                        ShellStatusText.Text += " They are set up for every user of this computer; uninstall " + Brand.Product + " to remove them.";
                    break;
                case ShellStatus.InstalledElsewhere:
                    ShellStatusText.Text = "The right-click menu was set up by an older or different copy of this program. Click Repair to update it.";
                    break;
                default:
                    ShellStatusText.Text = "The Selnoren commands are not in the right-click menu yet.";
                    break;
            }

            InstallButton.Content = status == ShellStatus.InstalledElsewhere ? "Repair" : "Add to right-click menu";
            // Both buttons act on the current user only. For InstalledForAllUsers, both stay
            // disabled. For InstalledElsewhere, both are enabled, so the user can repair or remove
            // it.
            InstallButton.IsEnabled = status == ShellStatus.NotInstalled
                                   || status == ShellStatus.InstalledElsewhere;
            UninstallButton.IsEnabled = status == ShellStatus.Installed
                                     || status == ShellStatus.InstalledElsewhere;
        }

        private void InstallButton_Click(object sender, RoutedEventArgs e) => ChangeShell(() => ShellIntegration.Install(false));
        private void UninstallButton_Click(object sender, RoutedEventArgs e) => ChangeShell(() => ShellIntegration.Uninstall(false));
        private void ChangeShell(Action change)
        {
            // Only access, security and IO failures are reported. Any other exception propagates.
            try { change(); }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
            {
                MessageBox.Show(this, "The right-click menu could not be changed: " + ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // The status is refreshed even after a failure, so the text and buttons match whatever
            // the registry now holds.
            ShowShellStatus();
        }

        private void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // The picker opens at the current box text. Null means the user cancelled, and then
            // nothing changes.
            var folder = FolderPicker.Show(this, "Folder for converted PDFs", FixedFolderBox.Text.Trim());
            if (folder == null) return;
            FixedFolderBox.Text = folder;
            // Picking a folder also switches the mode to FixedFolder, so the chosen folder is the
            // one that gets used.
            FixedFolderRadio.IsChecked = true;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // If validation fails, nothing is saved and the window stays open.
            if (!TryRead(out var s)) return;
            s.Save();
            Close();
        }

        /// <summary>
        /// Closes without saving, so any edits are discarded.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();
    }
}
