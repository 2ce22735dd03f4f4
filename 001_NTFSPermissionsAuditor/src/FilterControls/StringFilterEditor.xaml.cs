/*
 * Code-behind for the text filter editor; the FilterItem constructor binds the view to a
 * StringFilterEditorViewModel for that item, with readOnly passed on.
 */
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.FilterViewModel;

using System.Windows.Controls;

namespace NTFSPermissionsAuditor.FilterControls
{
    /// <summary>
    /// Interaction logic for StringFilterEditor.xaml
    /// </summary>
    public partial class StringFilterEditor : UserControl, IFilterEditor
    {
        public StringFilterEditor()
        {
            InitializeComponent();
        }

        public StringFilterEditor(FilterItem filterItem, bool readOnly = false) : this()
        {
            DataContext = new StringFilterEditorViewModel(filterItem, readOnly);
        }
    }
}
