/*
 * Dialog result that carries a single import path.
 */
namespace NTFSPermissionsAuditor.Dialogs
{
    public class ImportFolderDialogResult : DialogResultBase
    {
        public string ImportPath { get; set; }
    }
}
