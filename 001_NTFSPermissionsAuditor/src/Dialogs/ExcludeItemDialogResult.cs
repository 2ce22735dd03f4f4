/*
 * Holds the values returned from an exclude-item dialog: a text value and an integer limit.
 */
namespace NTFSPermissionsAuditor.Dialogs
{
    public class ExcludeItemDialogResult : DialogResultBase
    {
        public string ExcludeValue { get; set; }

        public int LimitValue { get; set; }

        public ExcludeItemDialogResult()
        {
            ;
        }
    }
}
