namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Indicates the user's selection in a messagebox
    /// </summary>
    public enum DialogResult
    {
        Undefined = 0,

        // Add
        Yes,
        Save,
        Continue,

        // Cancel
        Cancel,
        No,
        Skip,

        // Other
        Other,
        Error
    }
}
