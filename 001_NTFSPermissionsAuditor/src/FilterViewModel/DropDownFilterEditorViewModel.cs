using System.Collections.Generic;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.FilterViewModel
{
    /// <summary>
    /// Editor of a choice condition (account type, applies to, basic or advanced permission). The
    /// ComboBox selects by the int key; the FilterItem keeps the key as text, which is what it
    /// compares.
    /// </summary>
    public class DropDownFilterEditorViewModel : FilterEditorViewModelBase
    {
        public Dictionary<int, string> DropDownFilterOperations { get; } = new();

        public Dictionary<int, string> DropDownFilterValuesOptions { get; } = new();

        public int? FilterValue
        {
            get => int.TryParse(_filterItem?.FilterValue, out int key) ? key : null;
            set
            {
                if (_filterItem != null && value != null && FilterValue != value)
                {
                    _filterItem.FilterValue = value.Value.ToString();
                    OnPropertyChanged();
                }
            }
        }

        public DropDownFilterEditorViewModel() : base(null, false)
        {
        }

        public DropDownFilterEditorViewModel(FilterItem filterItem, bool readOnly) : base(filterItem, readOnly)
        {
            DropDownFilterOperations = FilterOperation.GetDictionary(filterItem.Field);
            DropDownFilterValuesOptions = filterItem.GetFilterValue()?.GetDictionary() ?? new Dictionary<int, string>();
        }
    }
}
