/*
 * Holds a dialog's closing answer for callers needing nothing more.
 */
namespace NTFSPermissionsAuditor.Dialogs
{
    public class DialogResultBase
    {
        public DialogResult DialogResult { get; set; }
    }
}
