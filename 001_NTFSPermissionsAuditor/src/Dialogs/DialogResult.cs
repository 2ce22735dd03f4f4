namespace NTFSPermissionsAuditor.Dialogs
{
    public enum DialogResult
    {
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
    }
}
