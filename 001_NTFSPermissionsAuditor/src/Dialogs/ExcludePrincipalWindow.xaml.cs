using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Interaction logic for ExcludePrincipalWindow.xaml
    /// </summary>
    public partial class ExcludePrincipalWindow : Window
    {
        public ExcludePrincipalWindow()
        {
            InitializeComponent();
        }
    }
}
