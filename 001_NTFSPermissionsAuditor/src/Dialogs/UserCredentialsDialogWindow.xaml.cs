/*
 * Modal window that asks for a password for a given username and binds to itself. Saving requires
 * a non-empty username, copies the password from the password box, and closes the window with a
 * true result for the caller.
 */
using CommunityToolkit.Mvvm.Input;
using System.Windows;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.Dialogs;

public partial class UserCredentialsDialogWindow : Window
{
    public string Username { get; set; }
    public string Password { get; set; }
    public ICommand SaveCommand { get; set; }

    public UserCredentialsDialogWindow(string username)
    {
        InitializeComponent();

        SaveCommand = new RelayCommand(() =>
        {
            if (string.IsNullOrEmpty(Username))
            {
                MessageBox.Show("Please specify a user!");
                return;
            }

            // The password is read from the box only at save time, not through a binding.
            Password = pwdBox.Password;

            DialogResult = true;
        });

        Username = username;
        DataContext = this;
    }
}
