namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// Export views of a task (Task.ExportMode)
    /// </summary>
    public enum ExportModes
    {
        FolderView = 1,
        AccountView = 2
    }
}
