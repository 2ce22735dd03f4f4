/*
 * Builds and removes the main window's side-menu entries in response to MainViewModel tab events.
 * Each entry is a horizontal StackPanel named "TAB_" plus the view-model id, holding a grouped
 * radio toggle bound to SwitchActiveActionsAsyncCommand and a close button bound to
 * CloseTabCommand, and both pass that id. Removal finds the panel by that name. On load, the
 * window flags the view model as loaded and labels the license-dismiss button from the dismiss
 * count.
 */
#pragma warning disable CA1416
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using NTFSPermissionsAuditor.ViewModels;
using Syncfusion.Windows.Tools.Controls;

namespace NTFSPermissionsAuditor {

    public partial class MainWindow : Window
    {
        /// <summary>
        /// DataContext must already be a MainViewModel when InitializeComponent returns; otherwise
        /// the cast or the subscription throws.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            ((MainViewModel)DataContext).OnNewTab += MainWindow_OnNewTab;
            ((MainViewModel)DataContext).OnRemoveTab += MainWindow_OnRemoveTab;
        }

        private void MainWindow_OnRemoveTab(object? sender, RemoveTabEventArgs e)
        {
            StackPanel? sp = null;
            // Every child of actionMenuPanel is cast to StackPanel, so any other element type
            // there would throw; when no name matches, nothing is removed.
            foreach (StackPanel child in actionMenuPanel.Children)
            {
                if (child.Name == "TAB_" + e.ActionViewModelId)
                {
                    sp = child;
                    break;
                }
            }
            if (sp != null)
            {
                actionMenuPanel.Children.Remove(sp);
            }
        }

        private void MainWindow_OnNewTab(object? sender, NewTabEventArgs e)
        {
            StackPanel sp = new StackPanel();
            // The name links this panel to MainWindow_OnRemoveTab, which finds it by the same
            // "TAB_" + id.
            sp.Name = "TAB_" + e.ViewModelId;
            sp.Orientation = Orientation.Horizontal;

            // Sharing the "menu" group makes the entries mutually exclusive, so checking one
            // unchecks the rest.
            RadioButton rtb = new RadioButton { GroupName = "menu", Margin = new Thickness(3, 3, 0, 0) };
            rtb.BorderBrush = System.Windows.Media.Brushes.Transparent;
            rtb.Background = System.Windows.Media.Brushes.Transparent;
            // FindResource throws if no style keyed by the ToggleButton type is in scope.
            rtb.Style = (System.Windows.Style)this.FindResource(typeof(System.Windows.Controls.Primitives.ToggleButton));
            rtb.Width = 70;

            var imgUrl = "/NTFSPermissionsAuditor;component/Views/SubViews/Images/new-profile.png";
            if (e.ButtonType == ButtonTypes.GenerateReport)
                imgUrl = "/NTFSPermissionsAuditor;component/Views/SubViews/Images/folder-19.png";

            var buttonContent = new StackPanel();
            var img = new Image { Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(imgUrl, UriKind.Relative)), Height = 25 };
            var tb = new TextBlock { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, TextAlignment = System.Windows.TextAlignment.Center, TextWrapping = System.Windows.TextWrapping.Wrap, Text = e.TabName };
            buttonContent.Children.Add(img);
            buttonContent.Children.Add(tb);
            rtb.Content = buttonContent;

            // With Source set to the window's DataContext, the command resolves on MainViewModel
            // no matter what DataContext the button inherits.
            var switchBinding = new System.Windows.Data.Binding("SwitchActiveActionsAsyncCommand") { Source = DataContext };
            rtb.CommandParameter = e.ViewModelId;
            rtb.SetBinding(ButtonBase.CommandProperty, switchBinding);

            var cb = new ButtonAdv
            {
                SmallIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri("/NTFSPermissionsAuditor;component/Views/SubViews/Images/Close2.png", UriKind.Relative)),
                SizeMode = SizeMode.Small,
                Margin = new System.Windows.Thickness(0, 3, 0, 0),
                Background = System.Windows.Media.Brushes.Transparent,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                Width = 22
            };

            var closeBinding = new System.Windows.Data.Binding("CloseTabCommand") { Source = DataContext };
            cb.CommandParameter = e.ViewModelId;
            cb.SetBinding(ButtonBase.CommandProperty, closeBinding);

            sp.Children.Add(rtb);
            sp.Children.Add(cb);

            actionMenuPanel.Children.Add(sp);
            actionMenuScrollViewer.ScrollToBottom();
            // Setting IsChecked selects the new entry and unchecks the others, but it does not run
            // the bound command, which fires only on click.
            rtb.IsChecked = true;

            // The label TextBlock is passed back to the event raiser through the args.
            e.MenuText = tb;
        }

        private void TabControlExt_SelectedItemChangedEvent(object? sender, SelectedItemChangedEventArgs e)
        {
            // Only a change away from an earlier selection clears IsLoading; the first selection,
            // with no old item, leaves it unchanged.
            if (e.OldSelectedItem != null)
            {
                if (DataContext is MainViewModel vm)
                    vm.IsLoading = false;
            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ((MainViewModel)DataContext).MainFormLoaded = true;
            UpdateDismissButtonText();
        }

        /// <summary>
        /// Does nothing if the named button or the MainViewModel context is absent.
        /// </summary>
        private void UpdateDismissButtonText()
        {
            if (FindName("DismissLicenseButton") is ButtonAdv btn)
            {
                if (DataContext is MainViewModel vm)
                {
                    int dismissCount = vm.GetDismissCount();
                    int dismissDays;
                    // Count 0 gives 2 days, 1 gives 5, 2 gives 15, and any other value (3 and up,
                    // or negative) gives 30; for example, a count of 1 gives the label "Dismiss
                    // for 5 days".
                    if (dismissCount == 0) dismissDays = 2;
                    else if (dismissCount == 1) dismissDays = 5;
                    else if (dismissCount == 2) dismissDays = 15;
                    else dismissDays = 30;

                    btn.Label = $"Dismiss for {dismissDays} days";
                }
            }
        }
    }
}
