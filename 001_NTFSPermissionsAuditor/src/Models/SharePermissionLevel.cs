/*
 * Share access levels numbered upward from Read at 0 to FullControl at 2.
 */
namespace NTFSPermissionsAuditor.Models
{
    public enum SharePermissionLevel
    {
        Read = 0,
        Change = 1,
        FullControl = 2
    }
}
