/*
 * Code-behind that only loads the XAML-defined history view; it has no logic of its own.
 */
#pragma warning disable CA1416
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.Views.SubViews {

    public partial class HistoryUserControl : UserControl
    {
        public HistoryUserControl()
        {
            InitializeComponent();
        }
    }
}
