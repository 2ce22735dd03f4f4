/*
 * Code-behind for the task dialog, which only loads its XAML layout.
 */
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs;

public partial class TaskDialogWindow : Window
{
    public TaskDialogWindow()
    {
        InitializeComponent();
    }
}
