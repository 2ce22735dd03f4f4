/*
 * Maps a license mode to a solid brush, with a fixed hex colour string per mode, for colouring
 * bound WPF elements. Values that are not a LicenseMode get the stock gray brush, and ConvertBack
 * throws.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using NTFSPermissionsAuditor.Models;

namespace NTFSPermissionsAuditor.Converters
{
    public class LicenseModeToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The type pattern rejects null and every other type, which then skip to the
            // Brushes.Gray fallback at the end.
            if (value is LicenseInfo.LicenseMode mode)
            {
                switch (mode)
                {
                    case LicenseInfo.LicenseMode.Pro:
                        // Each call parses the hex string with ColorConverter and builds a new
                        // brush, so no brush instance is shared between bindings.
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#0078d7"));
                    case LicenseInfo.LicenseMode.Trial:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#ff8c00"));
                    case LicenseInfo.LicenseMode.Free:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6c757d"));
                    case LicenseInfo.LicenseMode.Expired:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#dc3545"));
                    // Free and this default branch use the same colour string, so an unnamed enum
                    // value looks like Free.
                    default:
                        return new SolidColorBrush((Color)ColorConverter.ConvertFromString("#6c757d"));
                }
            }
            return Brushes.Gray;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any binding that writes back through this converter throws.
            throw new NotImplementedException();
        }
    }
}
