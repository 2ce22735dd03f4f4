/*
 * Hosts the filter manager, whose logic lives in FilterManagerViewModel; that view model must
 * already be the DataContext once InitializeComponent returns. The window subscribes to its events
 * to scroll to a newly added filter and to close with DialogResult true. Window_Closing
 * unsubscribes, so the view model drops its references to this window's handlers.
 */
using NTFSPermissionsAuditor.ViewModel;
using Syncfusion.Windows.Shared;
using System;
using System.ComponentModel;
using System.Windows;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for FilterManagerWindow.xaml
    /// </summary>
    public partial class FilterManagerWindow : Window
    {
        public FilterManagerWindow()
        {
            InitializeComponent();
            ((FilterManagerViewModel)this.DataContext).AddFilterEvent += this.AddFilterControls;
            ((FilterManagerViewModel)this.DataContext).CloseEvent += this.CloseDialog;
        }

        void CloseDialog(object sender, EventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        void AddFilterControls(object sender, EventArgs e)
        {
            this.filterScrollViewer.ScrollToEnd();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ((FilterManagerViewModel)this.DataContext).AddFilterEvent -= this.AddFilterControls;
            ((FilterManagerViewModel)this.DataContext).CloseEvent -= this.CloseDialog;
        }
    }
}
