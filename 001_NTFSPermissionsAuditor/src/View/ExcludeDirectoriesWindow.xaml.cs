/*
 * Asks for one directory exclusion, either a full path or a directory name, depending on the
 * ExcludeItem.ExcludeType passed in. A path can be typed or picked with a folder browser. The mode
 * flags choose which text box ExcludeValue reads and writes, and OkCommand closes with
 * DialogResult true only when that value is non-empty.
 */
using NTFSPermissionsAuditor.Model;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for ExcludeDirectoriesWindow.xaml
    /// </summary>
    public partial class ExcludeDirectoriesWindow : Window
    {
        public bool IsPathMode { get; set; }
        public bool IsNameMode { get; set; }
        /// <summary>
        /// Path mode is checked first when reading. With neither mode set, as for any other exclude
        /// type, the value is empty and OK is refused.
        /// </summary>
        public string ExcludeValue
        {
            get
            {
                if(this.IsPathMode)
                {
                    return this.PathValue.Text;
                }

                if (this.IsNameMode)
                {
                    return this.NameValue.Text;
                }

                return string.Empty;
            }
            set
            {
                if (this.IsPathMode)
                {
                    this.PathValue.Text = value;
                }

                if (this.IsNameMode)
                {
                    this.NameValue.Text = value;
                }
            }
        }

        public ICommand BrowseCommand { get; set; }
        public ICommand OkCommand { get; set; }

        public ExcludeDirectoriesWindow(ExcludeItem.ExcludeType excludeType)
        {
            this.InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;

            // At most one of the two flags can be true, since both compare the same argument
            // against different values.
            this.IsPathMode = excludeType == ExcludeItem.ExcludeType.DirectoryPath;
            this.IsNameMode = excludeType == ExcludeItem.ExcludeType.DirectoryName;

            this.BrowseCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => {BrowsePath();});
            this.OkCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => 
            {
                if(!string.IsNullOrEmpty(this.ExcludeValue))
                {
                    this.DialogResult = true;
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Please enter the directory paths or name that you want to exclude!",
                        "No value", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            });
        }

        /// <summary>
        /// The WinForms folder dialog is disposed after use, and a cancelled dialog leaves the
        /// current value unchanged. The chosen path goes through ExcludeValue, so it lands in
        /// whichever text box the mode selects.
        /// </summary>
        void BrowsePath()
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Select the directory you want to exclude";
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    this.ExcludeValue = dialog.SelectedPath;
                }
            }
        }
    }
}
