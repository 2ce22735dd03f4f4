/*
 * Colours a task state given as text. Known state names map to light background brushes. Anything
 * else returns DependencyProperty.UnsetValue, which makes the binding use its FallbackValue or the
 * property default.
 */
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace NTFSPermissionsAuditor.Converters
{
    public class TaskStateColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A non-string value throws InvalidCastException here. Null passes the cast, matches
            // no branch and ends in UnsetValue.
            string input = (string)value;
            // The comparisons are exact and case-sensitive, so for example "running" matches no
            // state and gets UnsetValue.
            if (input == "Unknown")
            {
                return new SolidColorBrush(Colors.LightGray);
            }
            else if (input == "Running")
            {
                return new SolidColorBrush(Colors.LightGreen);
            }
            else if (input == "Disabled")
            {
                return new SolidColorBrush(Colors.LightYellow);
            }
            else if (input == "Queued")
            {
                // Queued shares the light gray of Unknown, and Ready shares the light green of
                // Running.
                return new SolidColorBrush(Colors.LightGray);
            }
            else if (input == "Ready")
            {
                return new SolidColorBrush(Colors.LightGreen);
            }
            else if (input == "Error")
            {
                return new SolidColorBrush(Colors.LightSalmon);
            }
            else
            {
                return DependencyProperty.UnsetValue;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Writing back through this converter throws.
            throw new NotImplementedException();
        }
    }
}
