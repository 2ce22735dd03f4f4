/*
 * Result object that carries one folder path back from a dialog.
 */
namespace NTFSPermissionsAuditor.Dialogs
{
    public class AddFolderDialogResult : DialogResultBase
    {
        public string FolderPath
        {
            get;
            set;
        }
    }
}
