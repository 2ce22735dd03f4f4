/*
 * Code-behind for the list filter editor; the FilterItem constructor binds the view to a
 * DropDownFilterEditorViewModel for that item, with readOnly passed on.
 */
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.FilterViewModel;

using System.Windows.Controls;

namespace NTFSPermissionsAuditor.FilterControls
{
    /// <summary>
    /// Interaction logic for DropDownFilterEditorUserControl.xaml
    /// </summary>
    public partial class DropDownFilterEditorUserControl : UserControl, IFilterEditor
    {
        public DropDownFilterEditorUserControl()
        {
            InitializeComponent();
        }

        public DropDownFilterEditorUserControl(FilterItem filterItem, bool readOnly = false) : this()
        {
            DataContext = new DropDownFilterEditorViewModel(filterItem, readOnly);
        }
    }
}
