/*
 * Dialog result that carries a list of ShareItem entries.
 */
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.Dialogs
{
    public class FindSharesDialogResult : DialogResultBase
    {
        public ObservableRangeCollection<ShareItem> SharesList { get; set; }
    }
}
