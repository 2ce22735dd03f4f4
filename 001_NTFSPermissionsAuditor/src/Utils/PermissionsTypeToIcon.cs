/*
 * A multi-value WPF converter that picks an icon for a tree node. When the converter parameter is
 * the string "Permission", it maps an account's SidType number and a disabled flag to a user,
 * group, computer or unknown image. Otherwise it maps a folder's load state to a folder image. The
 * images come from the settable properties, and an unset image yields null.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using NTFSPermissionsAuditor.Model;

namespace NTFSPermissionsAuditor.Utils
{
    public class PermissionsTypeToIcon : IMultiValueConverter
    {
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
        
        #region IMultiValueConverter Members

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // values[0] must be an int holding a SidType number, and for the User and Domain cases
            // values[1] must be a bool, or the cast throws. Computer (2) and Other (5) fall
            // through to the unknown icon, and Domain (4) gets the computer icons.
            if (parameter != null && parameter is string && (string)parameter == "Permission" && values[0] is int)
            {
                switch ((int)values[0])
                {
                    case (int)SecurityPrincipalHelper.SecurityPrincipalData.SidType.User:
                        if ((bool)values[1] == true)
                            return UserDisabledSmall;
                        else
                            return UserSmall;
                    case (int)SecurityPrincipalHelper.SecurityPrincipalData.SidType.Group:
                        return GroupSmall;
                    case (int)SecurityPrincipalHelper.SecurityPrincipalData.SidType.Domain:
                        if ((bool)values[1] == true)
                            return ComputerDisabledSmall;
                        else
                            return ComputerSmall;
                    default:
                        return UnknownSmall;
                }
            }
            else if (values[0] is Folder.FolderType)
            {
                // Complete falls through to the default and gets the plain folder icon; Failed and
                // AccessDenied share the error icon.
                switch ((Folder.FolderType)values[0])
                {
                    case Folder.FolderType.Processing:
                        return FolderPlay;
                    case Folder.FolderType.Failed:
                    case Folder.FolderType.AccessDenied:
                        return FolderError;
                    case Folder.FolderType.Canceled:
                        return FolderStop;
                    default:
                        return FolderSmall;
                }

            }
            else
            {
                // Any other input, such as a non-int principal value, returns null, so no image is
                // shown.
                return null;
            }


        }

        public object[] ConvertBack(object values, Type[] targetType, object parameter, CultureInfo culture)
        {
            // The converter works in one direction only.
            throw new NotImplementedException();
        }

        #endregion
    }
}
