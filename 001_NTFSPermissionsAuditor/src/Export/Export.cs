/*
 * Lists the export file formats and the columns a report export can contain.
 */
namespace NTFSPermissionsAuditor.Export
{
    public enum ExportFormats
    {
        Excel = 0,
        CSV = 1,
        HTML = 2,
        XML = 3,
        PDF = 4,
        NIS2ComplianceReport = 5,
    }

    /// <summary>
    /// Members are grouped as folder, principal and permission columns but are not numbered in
    /// listing order (folder columns are 1, 2, 3, 13, 14, 21, 22), so a new member needs an unused
    /// number; an already used number would make it an alias of an existing column.
    /// </summary>
    public enum ExportColumn
    {
        FolderName = 1,
        FolderPath = 2,
        FolderOwner = 3,
        FolderModified = 13,
        FolderInherited = 14,
        FolderFilterState = 21,
        PathType = 22,
        PrincipalAccountName = 4,
        PrincipalDisplayName = 5,
        PrincipalAccountType = 6,
        PrincipalParentGroup = 7,
        PrincipalSID = 8,
        PrincipalDescription = 15,
        PrincipalManager = 16,
        PrincipalJobTitle = 17,
        PrincipalDepartment = 18,
        PrincipalAccountDisabled = 19,
        PermissionType = 9,
        PermissionBasic = 10,
        PermissionAdvanced = 20,
        PermissionAppliesTo = 11,
        PermissionInherited = 12
    }
}
