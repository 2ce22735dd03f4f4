namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Indicates the user's selection in a messagebox
    /// </summary>
    public enum DialogResult
    {
        Undefined,
        Save,
        Cancel,
        Yes,
        No,
        Error
    }
}
