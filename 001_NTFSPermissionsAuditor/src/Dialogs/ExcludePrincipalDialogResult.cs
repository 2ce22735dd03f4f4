/*
 * Dialog result that carries an account name and its SID string.
 */
using NTFSPermissionsAuditor.Models;

namespace NTFSPermissionsAuditor.Dialogs
{
    public class ExcludePrincipalDialogResult : DialogResultBase
    {
        public string AccountName { get; set; }
        public string AccountSIDValue { get; set; }
    }
}
