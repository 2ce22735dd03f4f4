/*
 * Code-behind for the update dialog, which only loads its XAML layout.
 */
using Syncfusion.UI.Xaml.ProgressBar;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs;

public partial class UpdateDialogWindow : Window
{
    public UpdateDialogWindow()
    {
        InitializeComponent();
    }
}
