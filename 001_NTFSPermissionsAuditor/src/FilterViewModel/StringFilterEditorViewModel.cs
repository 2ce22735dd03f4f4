/*
 * Binds the operation and value of a text filter condition straight to its FilterItem. It offers
 * the operations that FilterOperation lists for the item's field.
 */
using System.Collections.Generic;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.FilterViewModel
{
    /// <summary>
    /// Editor of a text condition: the operation and the text, both written into the FilterItem.
    /// </summary>
    public class StringFilterEditorViewModel : FilterEditorViewModelBase
    {
        public Dictionary<int, string> StringFilterOperations { get; } = new();

        public string? FilterValue
        {
            get => _filterItem?.FilterValue;
            set
            {
                // With no FilterItem, as in the parameterless instance, the setter does nothing.
                // An unchanged value raises no notification.
                if (_filterItem != null && _filterItem.FilterValue != value)
                {
                    _filterItem.FilterValue = value;
                    OnPropertyChanged();
                }
            }
        }

        /// <summary>
        /// This instance leaves StringFilterOperations empty and FilterValue null.
        /// </summary>
        public StringFilterEditorViewModel() : base(null, false)
        {
        }

        public StringFilterEditorViewModel(FilterItem filterItem, bool readOnly) : base(filterItem, readOnly)
        {
            StringFilterOperations = FilterOperation.GetDictionary(filterItem.Field);
        }
    }
}
