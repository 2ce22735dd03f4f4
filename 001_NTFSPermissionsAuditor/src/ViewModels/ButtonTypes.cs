/*
 * Two button kinds; Profile, as value 0, is the type's default.
 */
namespace NTFSPermissionsAuditor.ViewModels
{
    public enum ButtonTypes
    {
        Profile,
        GenerateReport
    }
}
