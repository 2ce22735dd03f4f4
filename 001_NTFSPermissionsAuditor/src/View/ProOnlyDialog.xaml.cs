/*
 * Modal notice dialog, its own DataContext, that shows a fixed Pro-only message or a
 * caller-supplied one and closes with a true DialogResult from OkCommand. Its hyperlink opens the
 * target URI through Process.Start.
 */
using GalaSoft.MvvmLight.Command;
using Syncfusion.Windows.Shared;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for ProOnlyDialog.xaml
    /// </summary>
    public partial class ProOnlyDialog : Window
    {
        public ICommand OkCommand { get; set; }
        public bool ShowProOnly { get; set; }
        public string CustomMessage { get; set; }

        public ProOnlyDialog(bool hideProOnly = false, string customMessage = "")
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;
            this.OkCommand = new RelayCommand(() =>
            {
                this.CloseDialog();
            });

            // The flag is inverted: hideProOnly true gives ShowProOnly false, and the default
            // arguments show the Pro-only part with the built-in text.
            this.ShowProOnly = !hideProOnly;

            // A null or empty customMessage falls back to the built-in text.
            if (String.IsNullOrEmpty(customMessage))
            {
                this.CustomMessage = "This feature is only available on NTFS Permissions Auditor Pro.\nFor more information on benefits and prices of the Pro version, visit our website - ";
            }
            else
            {
                this.CustomMessage = customMessage;
            }
        }

        void CloseDialog()
        {
            this.DialogResult = true;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            // Marks the navigation request handled once the URI has been passed to Process.Start.
            e.Handled = true;
        }
    }
}
