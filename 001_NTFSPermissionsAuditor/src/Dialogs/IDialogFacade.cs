/*
 * Declares every dialog a caller can request, each shown over the owner Window passed in and
 * answered with a result object. Folder, email and exclusion dialogs return their own result
 * types, while the remaining dialogs and the yes/no question return DialogResultBase. Callers
 * depend only on this contract, and an implementation decides how each dialog is built.
 */
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Abstracts dialog creation so that ViewModels and
    /// business logic interact only through this interface.
    /// </summary>
    public interface IDialogFacade
    {
        // ── Folder selection ─────────────────────────────────────────────────────
        AddFolderDialogResult   ShowAddFolderDialog(Window owner, string lastDirectory);
        /// <summary>
        /// Like the add-folder dialog, the import and find-shares dialogs receive lastDirectory as
        /// the starting location to pass on.
        /// </summary>
        ImportFolderDialogResult ShowImportFoldersDialog(Window owner, string lastDirectory);
        FindSharesDialogResult  ShowFindSharesDialog(Window owner, string lastDirectory);

        /// <summary>
        /// Receives the NewVersionInfo to present, so the dialog itself does no version lookup.
        /// </summary>
        DialogResultBase        ShowUpdateDialog(Window owner, NTFSPermissionsAuditor.Models.NewVersionInfo versionInfo);
        DialogResultBase        ShowRegisterLicenseDialog(Window owner);
        DialogResultBase        ShowColumnSettingsDialog(Window owner);
        /// <summary>
        /// The FilterGroup argument is the group to be edited in the manager.
        /// </summary>
        DialogResultBase        ShowFilterManagerDialog(Window owner, NTFSPermissionsAuditor.Filters.FilterGroup editFilterGroup);
        DialogResultBase        ShowTaskDialog(Window owner, NTFSPermissionsAuditor.Models.Task editTask);

        // ── Yes / No question ─────────────────────────────────────────────────────
        DialogResultBase ShowYesNoQuestionDialog(
            Window owner,
            string title,
            string question,
            string positiveLabel  = "Yes",
            string negativeLabel  = "No",
            bool   showAskLater   = false);

        // ── Email dialogs ─────────────────────────────────────────────────────────
        CustomizeEmailDialogResult ShowCustomizeEmailDialog(
            Window owner,
            string title,
            string to,
            string cc,
            string subject,
            string body);

        /// <summary>
        /// Overload taking ready EmailSettings instead of separate to, cc, subject and body
        /// strings; only the confirm button caption can be changed.
        /// </summary>
        CustomizeEmailDialogResult ShowCustomizeEmailDialog(
            Window owner,
            string title,
            NTFSPermissionsAuditor.Utils.EmailHelper.EmailSettings emailSettings,
            string buttonCaption = "Save");

        // ── Exclusion dialogs ─────────────────────────────────────────────────────
        ExcludeItemDialogResult  ShowExcludeItemDialog(Window owner, NTFSPermissionsAuditor.Models.ExcludeItem.ExcludeType excludeType);
        ExcludePrincipalDialogResult ShowExcludePrincipalDialog(Window owner, NTFSPermissionsAuditor.Models.Profile profile);
    }
}
