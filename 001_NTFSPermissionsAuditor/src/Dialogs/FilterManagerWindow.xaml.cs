/*
 * Code-behind that scrolls the filter list to its end whenever the view model adds a condition. It
 * subscribes to AddFilterEvent once the window has loaded, so DataContext must already be a
 * FilterManagerViewModel by then, or the cast throws. Window_Closing removes the subscription
 * again.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.ComponentModel;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Interaction logic for FilterManagerWindow.xaml
    /// </summary>
    public partial class FilterManagerWindow : Window
    {
        public FilterManagerWindow()
        {
            InitializeComponent();
            this.Loaded += FilterManagerWindow_Loaded;
        }

        private void FilterManagerWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ((FilterManagerViewModel)DataContext).AddFilterEvent += FilterManagerWindow_AddFilterEvent;
        }

        private void FilterManagerWindow_AddFilterEvent(object sender, EventArgs e)
        {
            // Scrolls to the end even when the new condition was inserted in the middle of the
            // list.
            filterScrollViewer.ScrollToEnd();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ((FilterManagerViewModel)DataContext).AddFilterEvent -= FilterManagerWindow_AddFilterEvent;
        }
    }
}
