/*
 * Code-behind for the question dialog, which only loads its XAML layout.
 */
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs;

public partial class YesNoQuestionDialogWindow : Window
{
    public YesNoQuestionDialogWindow()
    {
        InitializeComponent();
    }
}
