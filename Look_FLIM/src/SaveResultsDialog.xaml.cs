/*
 * Dialog where the user picks a folder, a base file name and images checked in a tree, and chooses
 * whether to overwrite files. The window is its own DataContext, so XAML bindings read and write
 * these properties, and RaisePropertyChanged keeps them in sync. After Save closes the dialog, the
 * caller reads SelectedImages, which walks the tree and pairs each checked image with a full .tif
 * path.
 */
using ImageTools;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Look_FLIM
{
    /// <summary>
    /// Interaction logic for SaveResultsDialog.xaml
    /// </summary>
    public partial class SaveResultsDialog : Window, INotifyPropertyChanged
    {
        private string sBaseDirectory;
        public string BaseDirectory
        { 
            get { return sBaseDirectory; }
            set 
            { 
                sBaseDirectory = value;
                // The folder browser then opens at the current directory the next time it is
                // shown.
                selectFolderDialog.SelectedPath = value + @"\";
                RaisePropertyChanged("BaseDirectory"); 
            }
        }

        private string sBaseFileName;
        public string BaseFileName
        { 
            get { return sBaseFileName; }
            set 
            { 
                sBaseFileName = value;
                RaisePropertyChanged("BaseFileName"); 
            }
        }

        private string GetFullFileName(SaveTreeViewModel item)
        {
            // Items without a parent or an image get an empty name. AddCheckedItems only calls
            // this for items that have an image.
            if ((item.Parent == null) || (item.Image == null)) return "";
            // Underscores replace spaces only in the file-name part, not in the directory. For
            // example, "run 1" + "_a" + "_" + "phase map" + ".tif" becomes
            // "run_1_a_phase_map.tif".
            return this.BaseDirectory + @"\" + (this.BaseFileName + item.Parent.Appendix + "_" + ((ImageTools.Image)item.Image).Name + ".tif").Replace(' ', '_');
        }

        /// <summary>
        /// Depth-first, parent before children. A node is added only if it has an image and
        /// IsChecked is exactly true, so a null (indeterminate) state is skipped. Children are
        /// always visited, whatever the parent's state.
        /// </summary>
        private void AddCheckedItems(SaveTreeViewModel item, List<ImageInformation> resultList)
        {
            if (item.Image != null)
            {
                if (item.IsChecked == true)
                {
                    ImageInformation info = new ImageInformation();
                    info.Image = (ImageTools.Image)item.Image;
                    info.FileName = GetFullFileName(item);
                    resultList.Add(info);
                }
            }
            if (item.Children != null)
            {
                foreach (var child in item.Children)
                {
                    AddCheckedItems(child, resultList);
                }
            }
        }

        /// <summary>
        /// Rebuilt on every read from the current check states. It is empty when nothing is
        /// checked.
        /// </summary>
        public List<ImageInformation> SelectedImages
        {
            get 
            {
                List<ImageInformation> resultList = new List<ImageInformation>();
                foreach (SaveTreeViewModel item in saveTreeView.Items)
                {
                    AddCheckedItems(item, resultList);
                }
                return resultList;
            }
        }

        private bool bOverwriteFiles;
        public bool OverwriteFiles
        {
            get { return bOverwriteFiles; }
            set { bOverwriteFiles = value; RaisePropertyChanged("OverwriteFiles"); }
        }

        private void RaisePropertyChanged(string propName)
        {
            if(PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        public event PropertyChangedEventHandler PropertyChanged;

        VistaFolderBrowserDialog selectFolderDialog = new VistaFolderBrowserDialog();

        public SaveResultsDialog()
        {
            InitializeComponent();
            this.DataContext = this;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and makes ShowDialog return true.
            this.DialogResult = true;
        }

        private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // Only a confirmed choice replaces BaseDirectory. Cancelling keeps the previous
            // folder.
            bool? ok = selectFolderDialog.ShowDialog();
            if (ok == true)
            {
                this.BaseDirectory = selectFolderDialog.SelectedPath;
            }
        }
    }
}
