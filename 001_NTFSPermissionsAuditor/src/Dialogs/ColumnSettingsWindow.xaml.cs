using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Interaction logic for ColumnSettingsWindow.xaml
    /// </summary>
    public partial class ColumnSettingsWindow : Window
    {
        /// <summary>
        /// Only loads the XAML layout; the window adds no logic of its own.
        /// </summary>
        public ColumnSettingsWindow()
        {
            InitializeComponent();
        }
    }
}
