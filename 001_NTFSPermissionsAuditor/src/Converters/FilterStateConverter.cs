/*
 * Turns a boxed filter state into a readable label for display through WPF data binding. Null
 * gives "Unknown", as does any value outside the named states. Converting back is not supported
 * and gives null.
 */
using NTFSPermissionsAuditor.Filters;
using System.Windows.Data;

namespace NTFSPermissionsAuditor.Converters
{
    /// <summary>
    /// Declares the source and target types of the conversion for WPF tooling; it does not affect
    /// what Convert does at run time.
    /// </summary>
    [ValueConversion(typeof(FilterItem.FilterStates), typeof(string))]
    public class FilterStateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
            {
                return "Unknown";
            }

            // The unboxing cast requires the bound value to be a FilterStates; any other non-null
            // type throws InvalidCastException here.
            FilterItem.FilterStates state = (FilterItem.FilterStates)value;

            switch (state)
            {
                case FilterItem.FilterStates.NotFiltered:
                    return "Not filtered";
                case FilterItem.FilterStates.ChildMeetFilterConditions:
                    return "Child directory matches the filter conditions";
                case FilterItem.FilterStates.ChildMemberMeetFilterConditions:
                    return "Child member matches the filter conditions";
                case FilterItem.FilterStates.DoesNotMatch:
                    return "Does not match any filter condition";
                case FilterItem.FilterStates.MeetFilterConditions:
                    return "Matches the filter conditions";
                // Reached by numeric values that match none of the named members, which gives the
                // same text as null.
                default:
                    return "Unknown";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
