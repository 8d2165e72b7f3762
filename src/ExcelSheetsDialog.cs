/*
 * Asks which sheets of the Excel workbooks to convert and returns the answer as an
 * ExcelSheetChoice. Convert builds it from the radio buttons: Nth with the typed number, otherwise
 * All or First with 1, then closes with DialogResult true. Choice stays null if the dialog is
 * cancelled.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BrisaRel
{
    /// <summary>
    /// Which sheets of each Excel workbook to save as PDF: the first one,
    /// a sheet by its number, or all of them.
    /// </summary>
    public partial class ExcelSheetsDialog : Window
    {
        public ExcelSheetsDialog(int workbookCount, int suggestedSheetNumber)
        {
            InitializeComponent();

            PromptText.Text = workbookCount == 1
                ? "Which sheets of the Excel workbook should be converted?"
                : $"Which sheets of the {workbookCount} Excel workbooks should be converted?";
            NumberBox.Text = suggestedSheetNumber.ToString();
        }

        /// <summary>The choice, set when Convert is clicked.</summary>
        internal ExcelSheetChoice Choice { get; private set; }

        /// <summary>"Remember" was ticked.</summary>
        internal bool Remember => RememberBox.IsChecked == true;

        private void NumberBox_GotFocus(object sender, RoutedEventArgs e)
        {
            // Clicking into the number selects the matching option, so a typed number is never
            // ignored.
            NthRadio.IsChecked = true;
            NumberBox.SelectAll();
        }

        private void Convert_Click(object sender, RoutedEventArgs e)
        {
            if (NthRadio.IsChecked == true)
            {
                // Input is trimmed first, and "0", "-2" or text that is not a number is refused
                // with the box focused again.
                if (!int.TryParse(NumberBox.Text.Trim(), out int number) || number < 1)
                {
                    MessageBox.Show(this, "Enter a sheet number of 1 or higher.",
                        Title, MessageBoxButton.OK, MessageBoxImage.Information);
                    NumberBox.Focus();
                    return;
                }
                Choice = new ExcelSheetChoice(ExcelSheetMode.Nth, number);
            }
            else
            {
                // Anything but All falls back to First; the 1 only fills the number slot.
                Choice = new ExcelSheetChoice(
                    AllRadio.IsChecked == true ? ExcelSheetMode.All : ExcelSheetMode.First, 1);
            }
            DialogResult = true;
        }
    }
}
