/*
 * Code-behind for the home view, which only adds a double-click handler on the profile list.
 */
#pragma warning disable CA1416
using System.Windows.Controls;
using System.Windows.Input;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditor.Views.SubViews {

    public partial class HomeUserControl : UserControl
    {
        public HomeUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passes the current SelectedProfile, which may be null, to the view model's EditCommand.
        /// </summary>
        private void profileListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((HomeViewModel)DataContext).EditCommand.Execute(((HomeViewModel)DataContext).SelectedProfile);
        }
    }
}
