/*
 * Shows a modal dialog backed by its own SelectADAccountViewModel and turns that view model's
 * events into dialog results. The close event ends the dialog with true and the failed event ends
 * it with false. Error messages from the view model are shown as warning boxes. All three handlers
 * are attached in the constructor and detached again while the window closes.
 */
using NTFSPermissionsAuditor.ViewModel;
using Syncfusion.Windows.Shared;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for SelectADAccountDialog.xaml
    /// </summary>
    public partial class SelectADAccountDialog : Window
    {
        public SelectADAccountViewModel ViewModel;

        public SelectADAccountDialog()
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            ViewModel = new SelectADAccountViewModel();
            this.DataContext = ViewModel;
            ViewModel.CloseEvent += CloseDialog;
            ViewModel.FailedEvent += CloseDialogFail;
            ViewModel.ErrorMessageEvent += SelectADAccountDialog_ErrorMessageEvent;
        }

        private void SelectADAccountDialog_ErrorMessageEvent(object sender, SelectADAccountViewModel.MessageEventArgs e)
        {
            System.Windows.MessageBox.Show(e.Message, e.Title, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
        }

        private void CloseDialog(object sender, EventArgs e)
        {
            this.DialogResult = true;
            this.Close();
        }

        private void CloseDialogFail(object sender, EventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Detaches all three handlers so that the view model, still reachable through the public
        /// ViewModel field after the dialog ends, no longer refers to this window.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            ViewModel.CloseEvent -= CloseDialog;
            ViewModel.FailedEvent -= CloseDialogFail;
            ViewModel.ErrorMessageEvent -= SelectADAccountDialog_ErrorMessageEvent;
        }
    }
}
