using System.Collections.Generic;
using System.Linq;
using System.Windows;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.FilterViewModel
{
    /// <summary>
    /// One choice of a yes/no condition. FilterItem compares the stored text with "1" or "0";
    /// the ComboBox shows ToString(). Choices with the same stored value are equal, so each of the
    /// three ComboBoxes finds the current value in its own list.
    /// </summary>
    public class BooleanFilterValue
    {
        public string Value { get; }
        public string Label { get; }

        public BooleanFilterValue(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public override string ToString() => Label;
        public override bool Equals(object? obj) => obj is BooleanFilterValue other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
    }

    /// <summary>
    /// Editor of a yes/no condition. Of the three value lists only the one that fits the field
    /// (FilterItem.GetBoolType) is shown.
    /// </summary>
    public class BooleanFilterEditorViewModel : FilterEditorViewModelBase
    {
        public Dictionary<int, string> BooleanFilterOperations { get; } = new();

        public List<BooleanFilterValue> BooleanFilterValues { get; } = new() { new("1", "Allow"), new("0", "Deny") };
        public List<BooleanFilterValue> BooleanFilterValuesYesNo { get; } = new() { new("1", "Yes"), new("0", "No") };
        public List<BooleanFilterValue> BooleanFilterValuesTrueFalse { get; } = new() { new("1", "True"), new("0", "False") };

        public Visibility AllowDenyVisibility { get; } = Visibility.Collapsed;
        public Visibility YesNoVisibility { get; } = Visibility.Collapsed;
        public Visibility TrueFalseVisibility { get; } = Visibility.Collapsed;

        public BooleanFilterValue? FilterValue
        {
            get => BooleanFilterValuesTrueFalse.FirstOrDefault(x => x.Value == _filterItem?.FilterValue);
            set
            {
                if (_filterItem != null && value != null && _filterItem.FilterValue != value.Value)
                {
                    _filterItem.FilterValue = value.Value;
                    OnPropertyChanged();
                }
            }
        }

        public BooleanFilterEditorViewModel() : base(null, false)
        {
        }

        public BooleanFilterEditorViewModel(FilterItem filterItem, bool readOnly) : base(filterItem, readOnly)
        {
            BooleanFilterOperations = FilterOperation.GetDictionary(filterItem.Field);

            switch (filterItem.GetBoolType())
            {
                case FilterItem.BoolType.AllowDeny:
                    AllowDenyVisibility = Visibility.Visible;
                    break;
                case FilterItem.BoolType.YesNo:
                    YesNoVisibility = Visibility.Visible;
                    break;
                default:
                    TrueFalseVisibility = Visibility.Visible;
                    break;
            }
        }
    }
}
