/*
 * Keeps the SMTP password in step between pwdBox and SettingsViewModel.SMTPUserPass, since
 * PasswordBox.Password cannot be data-bound: it is copied into the box on load, and every later
 * edit is written back.
 */
using System.Windows;
using System.Windows.Controls;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditor.Views.SubViews;

/// <summary>
/// Interaction logic for SettingsUserControl.xaml
/// </summary>
public partial class SettingsUserControl : UserControl
{
    public SettingsUserControl()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Unlike UserControl_Loaded, this cast is not checked, so it needs DataContext to be a
    /// SettingsViewModel. Setting the box in Loaded also runs this handler.
    /// </summary>
    private void pwdBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        ((SettingsViewModel)DataContext).SMTPUserPass = pwdBox.Password;
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is SettingsViewModel)
        {
            pwdBox.Password = ((SettingsViewModel)DataContext).SMTPUserPass;
        }          
    }

    private void defaultPwd_PasswordChanged(object sender, RoutedEventArgs e)
    {
            
    }
}
