/*
 * Builds the task list window from its XAML and applies the Metro visual style, with no other
 * code-behind logic.
 */
using Syncfusion.Windows.Shared;
using System.Windows;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for TaskListWindow.xaml
    /// </summary>
    public partial class TaskListWindow : Window
    {
        public TaskListWindow()
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
        }
    }
}
