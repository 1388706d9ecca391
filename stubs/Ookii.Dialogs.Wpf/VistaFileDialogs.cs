// Stand-in for Ookii.Dialogs.Wpf: the open and save file dialogs, handed on to the WPF dialogs.
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    /// <summary>
    /// Only the file name, default extension, filter and title are passed on, so other settings of
    /// the Ookii dialogs cannot be made here.
    /// </summary>
    public abstract class VistaFileDialog
    {
        private readonly Microsoft.Win32.FileDialog dialog;

        protected VistaFileDialog(Microsoft.Win32.FileDialog dialog)
        {
            this.dialog = dialog;
        }

        public string DefaultExt { get { return dialog.DefaultExt; } set { dialog.DefaultExt = value; } }
        public string Filter { get { return dialog.Filter; } set { dialog.Filter = value; } }
        public string FileName { get { return dialog.FileName; } set { dialog.FileName = value; } }
        public string Title { get { return dialog.Title; } set { dialog.Title = value; } }

        public bool? ShowDialog()
        {
            return dialog.ShowDialog();
        }

        public bool? ShowDialog(Window owner)
        {
            return dialog.ShowDialog(owner);
        }
    }

    public class VistaOpenFileDialog : VistaFileDialog
    {
        public VistaOpenFileDialog() : base(new Microsoft.Win32.OpenFileDialog())
        {
        }
    }

    public class VistaSaveFileDialog : VistaFileDialog
    {
        private readonly Microsoft.Win32.SaveFileDialog saveDialog;

        public VistaSaveFileDialog() : this(new Microsoft.Win32.SaveFileDialog())
        {
        }

        private VistaSaveFileDialog(Microsoft.Win32.SaveFileDialog dialog) : base(dialog)
        {
            saveDialog = dialog;
        }

        public bool OverwritePrompt { get { return saveDialog.OverwritePrompt; } set { saveDialog.OverwritePrompt = value; } }
        public bool CheckPathExists { get { return saveDialog.CheckPathExists; } set { saveDialog.CheckPathExists = value; } }
    }
}
