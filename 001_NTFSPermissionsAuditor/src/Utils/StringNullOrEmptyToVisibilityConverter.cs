using System;
using System.Windows;
using System.Windows.Data;

namespace  NTFSPermissionsAuditor.Utils
{
    /// <summary>
    /// This is a general converter that converts the visibility state to and from the given string.
    /// If the string passed through is empty or null the visibility is collapsed otherwise it is visible.
    /// </summary>
    public class StringNullOrEmptyToVisibilityConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}
