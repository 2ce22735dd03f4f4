/*
 * One-way binding converter that yields true when the bound int is AND_LINK or OR_LINK and false
 * for NO_LINK or any other value; the value must be a boxed int.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace NTFSPermissionsAuditor.FilterControls
{
    public class FilterLinkConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ((int)value == Filters.FilterItem.AND_LINK || (int)value == Filters.FilterItem.OR_LINK);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the source-to-view direction is supported.
            throw new NotSupportedException();
        }
    }
}
