/*
 * Shows a license request text and exports it in three ways: to a text file, to a mailto link
 * opened through the shell, or to the clipboard. Each export adds the software version and frames
 * the text between fixed start and end marker lines. LicenseText raises a change notice when set,
 * and the window is its own DataContext, so the XAML shows the current text. SoftwareVersion is a
 * plain property and must be set before any export.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel;
using Ookii.Dialogs.Wpf;
using System.Diagnostics;
using System.Windows.Threading;
using System.IO;

namespace Look_FLIM
{
    /// <summary>
    /// Dialog to save, mail or copy a license request.
    /// </summary>
    public partial class RequestLicenseDialog : Window, INotifyPropertyChanged
    {
        public RequestLicenseDialog()
        {
            InitializeComponent();
            // Makes the window its own binding source, so XAML bindings reach LicenseText.
            this.DataContext = this;
        }

        private string sLicenseText;
        public string LicenseText
        {
            get { return sLicenseText; }
            set { sLicenseText = value;  RaisePropertyChanged("LicenseText"); } 
        }
        public string SoftwareVersion { get; set; }
      
        // implement INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;
        private void RaisePropertyChanged(string propName)
        {
            if (this.PropertyChanged != null) 
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// One save dialog instance is reused, and each click sets its extension, filter, file name
        /// and title again.
        /// </summary>
        VistaSaveFileDialog saveDialog = new VistaSaveFileDialog();
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            saveDialog.DefaultExt = "txt";
            saveDialog.Filter = "Text files|*.txt";
            saveDialog.FileName = "Look@FLIM_LicenseRequest.txt";
            saveDialog.Title = "Save License Request";
            if (saveDialog.ShowDialog() == true)
            {
                // The using block disposes the writer, which closes the file even if writing
                // throws.
                using (StreamWriter writer = new StreamWriter(saveDialog.FileName))
                {
                    writer.WriteLine("Please send this unmodified text to licensing@vendor.example:");
                    writer.WriteLine();
                    writer.WriteLine("License request from Look@FLIM v" + SoftwareVersion);
                    writer.WriteLine(">>>>>>>>>>license start<<<<<<<<<<");
                    writer.WriteLine(sLicenseText);
                    writer.WriteLine(">>>>>>>>>>license end  <<<<<<<<<<");
                    writer.Flush();
                }
            }
        }

        private void MailButton_Click(object sender, RoutedEventArgs e)
        {
            string mailtoString = "mailto:licensing@vendor.example";
            // The subject and body text are percent-encoded, with %20 for spaces, %40 for '@' and
            // %0D%0A for line breaks. The version and the license text are appended as they are.
            mailtoString += "?subject=License%20Request%20Look%40FLIM v" + SoftwareVersion;
            mailtoString += "&body=Please%20sign%20the%20following%20license%20request.%0D%0A";
            mailtoString += "%0D%0A>>>>>>>>>>license start<<<<<<<<<<%0D%0A";
            mailtoString += sLicenseText;
            mailtoString += "%0D%0A>>>>>>>>>>license end  <<<<<<<<<<%0D%0A";
            // Double quotes are replaced by %22 before the URI is handed to the shell, which opens
            // it with the registered mail handler.
            Process.Start(new ProcessStartInfo(mailtoString.Replace("\"", "%22")));
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            string text = "Please send this unmodified text to licensing@vendor.example:\r\n";
            text += "License request from Look@FLIM v" + SoftwareVersion;
            text += "\r\n>>>>>>>>>>license start<<<<<<<<<<\r\n";
            text += sLicenseText;
            text += "\r\n>>>>>>>>>>license end  <<<<<<<<<<\r\n";
            // Builds the same content as the saved file, with CRLF line breaks, and places it on
            // the clipboard as text.
            Clipboard.SetText(text);
        }
    }
}
