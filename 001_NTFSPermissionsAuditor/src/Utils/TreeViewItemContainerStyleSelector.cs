/*
 * Picks a TreeView container style by node kind: Folder items get FolderNodeStyle, Permission
 * items get FolderPermissionsNodeStyle, and anything else gets no style from this selector.
 */
using System.Windows;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.Utils
{
    public class TreeViewItemContainerStyleSelector : StyleSelector
    {
        public Style FolderNodeStyle { get; set; }
        public Style FolderPermissionsNodeStyle { get; set; }

        public override Style SelectStyle(object item, DependencyObject container)
        {

            if (item is Model.Folder)
                return FolderNodeStyle;
            else if (item is Model.Permission)
                return FolderPermissionsNodeStyle;
            else
                return null;
                     
        }
    }
}
