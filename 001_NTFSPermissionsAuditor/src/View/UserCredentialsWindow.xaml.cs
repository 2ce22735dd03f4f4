/*
 * Collects a user name and password in a dialog bound to itself. The save command refuses an empty
 * user name with a message box. Otherwise it copies the password from the password box and sets
 * DialogResult to true, which closes a window shown with ShowDialog.
 */
using GalaSoft.MvvmLight.Command;
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for UserCredentialsWindow.xaml
    /// </summary>
    public partial class UserCredentialsWindow : Window
    {
        public string Username { get; set; }
        public string Password { get; set; }

        public ICommand SaveCommand { get; set; }

        public UserCredentialsWindow()
        {
            InitializeComponent();
            this.DataContext = this;
            SaveCommand = new RelayCommand(() =>
            {
                if (string.IsNullOrEmpty(Username))
                {
                    System.Windows.MessageBox.Show("Please specify a user!");
                    return;
                }
                Password = pwdBox.Password;
                this.DialogResult = true;
            });
        }
    }
}
