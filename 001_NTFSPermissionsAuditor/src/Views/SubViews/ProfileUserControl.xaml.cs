/*
 * Keeps the selected profile's alternate password and AltPasswordBox in step, because
 * PasswordBox.Password cannot be data-bound: it is copied into the box on load, and every later
 * edit is written back to the profile.
 */
using System.Windows;
using System.Windows.Controls;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditor.Views.SubViews;

/// <summary>
/// Interaction logic for ProfileUserControl.xaml
/// </summary>
public partial class ProfileUserControl : UserControl
{
    public ProfileUserControl()
    {
        InitializeComponent();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProfileViewModel)
        {
            // Setting Password here raises PasswordChanged, so the same value is written straight
            // back to the profile.
            AltPasswordBox.Password = ((ProfileViewModel)DataContext).SelectedProfile.AltPassword;
        }
    }

    private void AltPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is ProfileViewModel vm)
        {
            vm.SelectedProfile.AltPassword = AltPasswordBox.Password;
        }
    }
}
