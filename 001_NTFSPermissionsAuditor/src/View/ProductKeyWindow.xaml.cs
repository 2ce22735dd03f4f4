/*
 * Modal dialog that ends with either a non-empty ProductKey or FreeVersion set to true; callers
 * read both after ShowDialog returns true. With showFree true it also shows the free-version
 * option, with its own title and a height of 300 instead of 150.
 */
using GalaSoft.MvvmLight.Command;
using Syncfusion.Windows.Shared;
using System;
using System.Windows;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for ProductKeyWindow.xaml
    /// </summary>
    public partial class ProductKeyWindow : Window
    {
        public ICommand OkCommand { get; set; }
        public ICommand FreeVersionCommand { get; set; }
        public string ProductKey { get; set; }
        public bool FreeVersion { get; set; }

        public bool ShowFree { get; set; }

        public ProductKeyWindow(bool showFree = false)
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;
            this.OkCommand = new RelayCommand(() =>
                {
                    this.Save();
                });
            this.FreeVersionCommand = new RelayCommand(() =>
            {
                this.ContinueAsFreeVersion();
            });
            this.ShowFree = showFree;
            this.Title = showFree ? "NTFS Permissions Auditor - Choose version" : "Activate Pro version";
            this.Height = showFree ? 300 : 150;
        }

        /// <summary>
        /// Clears any typed key so that a free choice never returns a key to the caller.
        /// </summary>
        void ContinueAsFreeVersion()
        {
            this.ProductKey = string.Empty;
            this.FreeVersion = true;
            this.DialogResult = true;
        }

        /// <summary>
        /// An empty key keeps the dialog open with a message; any non-empty key closes it with true
        /// without being checked here, and MainWindow validates it afterwards.
        /// </summary>
        public void Save()
        {
            if (String.IsNullOrEmpty(this.ProductKey))
            {
                MessageBox.Show("Cannot activate! The product key is empty!");
                return;
            }
            this.DialogResult = true;
        }
    }
}
