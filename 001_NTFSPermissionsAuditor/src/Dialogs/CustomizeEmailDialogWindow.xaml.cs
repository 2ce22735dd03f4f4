/*
 * Code-behind for the email dialog window; it only loads the layout defined in XAML through
 * InitializeComponent.
 */
using System.Windows;


namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Interaction logic for CustomizeEmailDialogWindow.xaml
    /// </summary>
    public partial class CustomizeEmailDialogWindow : Window
    {
        public CustomizeEmailDialogWindow()
        {
            InitializeComponent();
        }
    }
}
