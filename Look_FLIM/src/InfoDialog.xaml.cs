using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Ookii.Dialogs.Wpf;
using System.Diagnostics;
using System.Windows.Threading;

namespace Look_FLIM
{
    /// <summary>
    /// Information dialog with version and link.
    /// </summary>
    public partial class InfoDialog : Window
    {
        public InfoDialog()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window opened with ShowDialog.
            this.DialogResult = true;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opens the link through the shell, with " v" and the shown version appended to the
            // URI, escaped so that the address stays valid.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri + Uri.EscapeDataString(" v" + versionTextBlock.Text)));
            e.Handled = true;
        }
    }
}
