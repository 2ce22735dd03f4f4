/*
 * Double-clicking the filter list runs the view model's EditFilterGroupCommand, passing the
 * containing window.
 */
#pragma warning disable CA1416
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using NTFSPermissionsAuditor.ViewModels;

namespace NTFSPermissionsAuditor.Views.SubViews {

    public partial class FilterListUserControl : UserControl
    {
        public FilterListUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Throws if DataContext is not a FilterListViewModel.
        /// </summary>
        private void ListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            ((FilterListViewModel)DataContext).EditFilterGroupCommand.Execute(Window.GetWindow(this));
        }
    }
}
