using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.FilterViewModel
{
    /// <summary>
    /// Editor of a text condition: the operation and the text, both written into the FilterItem.
    /// </summary>
    public class StringFilterEditorViewModel : ObservableObject
    {
        private readonly FilterItem? _filterItem;

        public Dictionary<int, string> StringFilterOperations { get; } = new();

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

        public string? FilterValue
        {
            get => _filterItem?.FilterValue;
            set
            {
                if (_filterItem != null && _filterItem.FilterValue != value)
                {
                    _filterItem.FilterValue = value;
                    OnPropertyChanged();
                }
            }
        }

        public StringFilterEditorViewModel()
        {
            IsFilterValueEnabled = true;
        }

        public StringFilterEditorViewModel(FilterItem filterItem, bool readOnly)
        {
            _filterItem = filterItem;
            IsFilterValueEnabled = !readOnly;
            StringFilterOperations = FilterOperation.GetDictionary(filterItem.Field);
        }
    }
}
