/*
 * Database migration states whose implicit values run 0 to 4, so an unset value is None.
 */
namespace NTFSPermissionsAuditor.Utils
{
    public enum DbMigrateStates
    {
        None,
        NotFound,
        MigrationDone,
        AskLater,
        DontMigrate
    }
}
