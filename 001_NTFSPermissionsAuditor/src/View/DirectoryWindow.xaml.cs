/*
 * Hosts a DirectoryViewModel in a Metro-styled chromeless window and closes the window when the
 * view model raises either its Save or Cancel event. The parameterless constructor runs first, so
 * the XAML is built before the data context is set and the handlers are attached.
 */
using NTFSPermissionsAuditor.ViewModel;
using Syncfusion.Windows.Shared;
using System;
using System.Windows;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for DirectoryWindow.xaml
    /// </summary>
    public partial class DirectoryWindow : ChromelessWindow
    {
        public DirectoryWindow()
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
        }

        public DirectoryWindow(DirectoryViewModel directoryViewModel)
            : this()
        {
            this.DataContext = directoryViewModel;
            directoryViewModel.Save += CloseDialog;
            directoryViewModel.Cancel += CloseDialog;
        }

        public void CloseDialog(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
