using CommunityToolkit.Mvvm.ComponentModel;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.FilterViewModel
{
    /// <summary>
    /// What the three filter editors share: the edited FilterItem (none in the instance the XAML
    /// creates) and its operation.
    /// </summary>
    public abstract class FilterEditorViewModelBase : ObservableObject
    {
        protected readonly FilterItem? _filterItem;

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

        protected FilterEditorViewModelBase(FilterItem? filterItem, bool readOnly)
        {
            _filterItem = filterItem;
            IsFilterValueEnabled = !readOnly;
        }
    }
}
