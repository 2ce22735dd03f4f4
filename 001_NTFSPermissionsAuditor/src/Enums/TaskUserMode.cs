/*
 * Two modes for running a task, numbered from 1 rather than 0.
 */
namespace NTFSPermissionsAuditor.Enums
{
    public enum TaskUserMode
    {
        RunWhetherUserIsLoggedOnOrNot = 1,

        RunOnlyWhenUserIsLoggedOn = 2
    }
}
