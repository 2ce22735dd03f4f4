/*
 * Code-behind for the yes/no filter editor; the FilterItem constructor binds the view to a
 * BooleanFilterEditorViewModel built around that item, passing readOnly through to it.
 */
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.FilterViewModel;

using System.Windows.Controls;

using static NTFSPermissionsAuditor.Filters.FilterItem;

namespace NTFSPermissionsAuditor.FilterControls
{
    /// <summary>
    /// Interaction logic for BooleanFilterEditorUserControl.xaml
    /// </summary>
    public partial class BooleanFilterEditorUserControl : UserControl, IFilterEditor
    {
        public BooleanFilterEditorUserControl()
        {
            InitializeComponent();
        }

        public BooleanFilterEditorUserControl(FilterItem filterItem, bool readOnly = false) : this()
        {
            DataContext = new BooleanFilterEditorViewModel(filterItem, readOnly);
        }
    }
}
