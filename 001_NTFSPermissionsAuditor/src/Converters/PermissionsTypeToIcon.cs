/*
 * Picks an icon for a multi-binding from two kinds of input. With the ConverterParameter
 * "Permission", values[0] is an integer account type code and values[1] a disabled flag.
 * Otherwise, when values[0] is a folder state, the icon shows the scan state of the folder. The
 * bitmaps are settable properties filled by whoever creates the converter. Null is returned when
 * neither case applies.
 */
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Models;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using static NTFSPermissionsAuditor.Models.Folder;

namespace NTFSPermissionsAuditor.Converters
{
    /// <summary>
    /// Converts Permission Id Type into an icon image
    /// </summary>
    public class PermissionsTypeToIcon : IMultiValueConverter
    {
        /// <summary>
        /// An image left unset stays null and is returned as null by the branch that uses it.
        /// </summary>
        public BitmapImage UserDisabledSmall { get; set; }
        public BitmapImage UserSmall { get; set; }
        public BitmapImage GroupSmall { get; set; }
        public BitmapImage ComputerDisabledSmall { get; set; }
        public BitmapImage ComputerSmall { get; set; }
        public BitmapImage UnknownSmall { get; set; }
        public BitmapImage FolderPlay { get; set; }
        public BitmapImage FolderError { get; set; }
        public BitmapImage FolderStop { get; set; }
        public BitmapImage FolderSmall { get; set; }

        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The parameter must equal "Permission" exactly, case included, and values[0] must be
            // a boxed int. If either check fails, control falls through to the folder check.
            if (parameter != null && parameter is string && ((string)parameter) == "Permission" &&  values[0] is int)
            {
                switch ((int)values[0])
                {
                    // Case labels must be compile-time constants, so the AccountType members used
                    // here are int constants.
                    case AccountType.User:
                        // values[1] is unboxed as bool, so the multi-binding must supply a bool
                        // there; any other type throws InvalidCastException.
                        if ((bool)values[1])
                        {
                            return UserDisabledSmall;
                        }
                        else
                        {
                            return UserSmall;
                        }
                    // Groups have no disabled variant, so values[1] is not read for them.
                    case AccountType.Group:
                        return GroupSmall;
                    case AccountType.Computer:
                        if ((bool)values[1])
                        {
                            return ComputerDisabledSmall;
                        }
                        else
                        {
                            return ComputerSmall;
                        }
                    // Any other int code, for example one with no AccountType member, gets the
                    // generic unknown icon.
                    default:
                        return UnknownSmall;
                }
            }

            //Folder
            if (values[0] is FolderType )
            {
                // Also reached when the parameter is "Permission" but values[0] is not an int.
                switch ((FolderType)values[0])
                {
                    case FolderType.Processing:
                        return FolderPlay;
                    case FolderType.Failed:
                    // A failed scan and a denied access share the error icon.
                    case FolderType.AccessDenied:
                        return FolderError;
                    case FolderType.Canceled:
                        return FolderStop;
                    // All other states, such as Complete, show the plain folder icon.
                    default:
                        return FolderSmall;
                }
            }
            return null;
        }

        public object[] ConvertBack(object values, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }
}
