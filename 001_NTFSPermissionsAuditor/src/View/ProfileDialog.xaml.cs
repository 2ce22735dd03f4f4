/*
 * Modal dialog that edits a profile name, prefilled from the constructor and bound through the
 * window as its own DataContext. OkCommand closes it with a true DialogResult without checking the
 * name, so an empty name can reach the caller.
 */
using GalaSoft.MvvmLight.Command;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for ProfileDialog.xaml
    /// </summary>
    public partial class ProfileDialog : Window
    {
        public ICommand OkCommand { get; set; }
        public string ProfileName { get; set; }
        public ProfileDialog(string name)
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;
            this.OkCommand = new RelayCommand(() =>
            {
                this.Save();
            });

            this.ProfileName = name;
        }

        public void Save()
        {
            this.DialogResult = true;
        }

    }
}
