namespace NTFSPermissionsAuditor.Filters
{
    /// <summary>
    /// Marks the user controls that edit a FilterItem (string, yes/no and drop-down editors).
    /// </summary>
    public interface IFilterEditor
    {
    }
}
