using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Navigation;

namespace BrisaRel
{
    /// <summary>
    /// The About window: product, version, what it does and whom to
    /// write to, opened from the About link.
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();

            Title = "About " + Brand.Product;
            ProductText.Text = Brand.Product;
            // Three fields only: major, minor and build, without the revision.
            VersionText.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
            SummaryText.Text = Brand.Summary;
            DeveloperText.Text = "Developed by Sam Porter";
            EmailLink.Inlines.Add("support@mail.example");
            // The subject is escaped so that its spaces are valid in the mail link.
            EmailLink.NavigateUri = new Uri("mailto:support@mail.example?subject="
                + Uri.EscapeDataString(Brand.Product));
        }

        private void Mail_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(e.Uri.AbsoluteUri);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                // No mail program set up, the address is on screen above to copy by hand.
            }
            // Handled even when starting the mail program fails, so the window never tries to
            // navigate to the mail link itself.
            e.Handled = true;
        }
    }
}
