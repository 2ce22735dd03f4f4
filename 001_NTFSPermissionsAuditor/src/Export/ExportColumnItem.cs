/*
 * Wraps one ExportColumn with a selection flag so a list of columns can be bound and ticked on or
 * off. The ObservableProperty fields generate Column and IsSelected properties that raise change
 * notifications. ColumnName turns the enum into display text through the static GetColumnName,
 * which other code can also call without an instance.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NTFSPermissionsAuditor.Export
{
    public partial class ExportColumnItem : ObservableObject
    {
        [ObservableProperty]
        private ExportColumn column;

        [ObservableProperty]
        private bool isSelected = true;

        public ExportColumnItem(ExportColumn exportColumn, bool selected)
        {
            Column = exportColumn;
            IsSelected = selected;
        }

        /// <summary>
        /// Derived text, recomputed from Column on each read through GetColumnName.
        /// </summary>
        public string ColumnName => GetColumnName(Column);

        /// <summary>
        /// Get Column name to display.
        /// </summary>
        /// <param name="exportColumn"></param>
        /// <returns></returns>
        public static string GetColumnName(ExportColumn exportColumn)
        {
            // Labels are fixed English text and do not always echo the enum name, e.g.
            // PermissionType shows as "Access Type" and FolderInherited as "Inheritance".
            switch (exportColumn)
            {
                case ExportColumn.FolderName:
                    return "Folder Name";
                case ExportColumn.FolderPath:
                    return "Path";
                case ExportColumn.FolderOwner:
                    return "Owner";
                case ExportColumn.FolderModified:
                    return "Folder Modified";
                case ExportColumn.FolderInherited:
                    return "Inheritance";
                case ExportColumn.FolderFilterState:
                    return "Filter State";
                case ExportColumn.PathType:
                    return "Path Type";
                case ExportColumn.PrincipalAccountName:
                    return "Account Name";
                case ExportColumn.PrincipalDisplayName:
                    return "Display Name";
                case ExportColumn.PrincipalAccountType:
                    return "Account Type";
                case ExportColumn.PrincipalParentGroup:
                    return "Parent Group";
                case ExportColumn.PrincipalSID:
                    return "SID";
                case ExportColumn.PrincipalDescription:
                    return "Description";
                case ExportColumn.PrincipalManager:
                    return "Manager";
                case ExportColumn.PrincipalJobTitle:
                    return "Job Title";
                case ExportColumn.PrincipalDepartment:
                    return "Department";
                case ExportColumn.PrincipalAccountDisabled:
                    return "Account Disabled";
                case ExportColumn.PermissionType:
                    return "Access Type";
                case ExportColumn.PermissionBasic:
                    return "Basic Permissions";
                case ExportColumn.PermissionAdvanced:
                    return "Advanced Permissions";
                case ExportColumn.PermissionAppliesTo:
                    return "Applies To";
                case ExportColumn.PermissionInherited:
                    return "Inherited";

                // Any ExportColumn value without a case above is shown as "Unknown".
                default:
                    return "Unknown";
            }
        }
    }
}
