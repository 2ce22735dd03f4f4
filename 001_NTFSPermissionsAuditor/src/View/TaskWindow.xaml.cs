/*
 * Builds the task window, subscribes to the CloseWindow event of the TaskListViewModel that
 * InitializeComponent must already have set as the data context, and fills the export format combo
 * box with every ExportFormats value.
 */
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.ViewModel;
using Syncfusion.Windows.Shared;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for TaskWindow.xaml
    /// </summary>
    public partial class TaskWindow : Window
    {
        public TaskWindow()
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            ((TaskListViewModel)DataContext).CloseWindow += TaskWindow_CloseWindow;
            exportFormatsCB.ItemsSource = Enum.GetValues(typeof(ExportFormats)).Cast<ExportFormats>();
        }

        private void TaskWindow_CloseWindow(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
