using System.Windows.Controls;

namespace NTFSPermissionsAuditor.Views.SubViews;

/// <summary>
/// Interaction logic for TaskListUserControl.xaml
/// </summary>
public partial class TaskListUserControl : UserControl
{
    public TaskListUserControl()
    {
        InitializeComponent();
    }
}
