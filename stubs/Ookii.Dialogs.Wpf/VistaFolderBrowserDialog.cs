// Stand-in for Ookii.Dialogs.Wpf: the folder dialog, handed on to the Windows Forms folder browser.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        private readonly System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog();

        public string SelectedPath { get { return dialog.SelectedPath; } set { dialog.SelectedPath = value; } }

        public bool? ShowDialog()
        {
            return dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK;
        }
    }
}
