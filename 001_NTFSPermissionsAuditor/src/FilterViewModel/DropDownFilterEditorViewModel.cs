using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.FilterViewModel
{
    /// <summary>
    /// Editor of a choice condition (account type, applies to, basic or advanced permission). The
    /// ComboBox selects by the int key; the FilterItem keeps the key as text, which is what it
    /// compares.
    /// </summary>
    public class DropDownFilterEditorViewModel : ObservableObject
    {
        private readonly FilterItem? _filterItem;

        public Dictionary<int, string> DropDownFilterOperations { get; } = new();

        public Dictionary<int, string> DropDownFilterValuesOptions { get; } = new();

        public bool IsFilterValueEnabled { get; }

        public int Operation
        {
            get => _filterItem?.Operation ?? 0;
            set
            {
                if (_filterItem != null && _filterItem.Operation != value)
                {
                    _filterItem.Operation = value;
                    OnPropertyChanged();
                }
            }
        }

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

        public DropDownFilterEditorViewModel()
        {
            IsFilterValueEnabled = true;
        }

        public DropDownFilterEditorViewModel(FilterItem filterItem, bool readOnly)
        {
            _filterItem = filterItem;
            IsFilterValueEnabled = !readOnly;
            DropDownFilterOperations = FilterOperation.GetDictionary(filterItem.Field);
            DropDownFilterValuesOptions = filterItem.GetFilterValue()?.GetDictionary() ?? new Dictionary<int, string>();
        }
    }
}
