/*
 * Opens each of the application's modal dialogs and returns what the user chose. Every Show method
 * follows the same path: create a fresh window, give it an owner, and load inputs into the view
 * model held in the window's DataContext. It then blocks in ShowModal until the window closes.
 * Afterwards it copies UserDialogResult and any edited values from that same view model into a
 * result object. Callers read the answer from DialogResult rather than from WPF's bool? result.
 */
using System;
using System.Windows;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using static NTFSPermissionsAuditor.Utils.EmailHelper;

namespace NTFSPermissionsAuditor.Dialogs
{
    /// <summary>
    /// Each method creates and shows a WPF window, so it must run on the UI thread, and it blocks
    /// its caller until the dialog closes.
    /// </summary>
    public class DialogFacade : IDialogFacade
    {
        private readonly ILogger<DialogFacade> _log;

        public DialogFacade(ILogger<DialogFacade> logger)
        {
            _log = logger;
        }

        // The dialog view models are singletons: a dialog closed by its title bar's X answers Undefined, not the
        // answer its view model kept from the last time.
        private static void ShowModal(Window window)
        {
            // Save and Cancel both set the window's DialogResult to true, so anything but true
            // means some other way of closing. For example, Save makes ShowDialog return true and
            // the view model keeps Save, while clicking X returns false and the answer becomes
            // Undefined. The window's DataContext must derive from DialogViewModelBase, or this
            // cast throws.
            if (window.ShowDialog() != true)
                ((DialogViewModelBase)window.DataContext).UserDialogResult = DialogResult.Undefined;
        }

        // AddFolderDialog

        public AddFolderDialogResult ShowAddFolderDialog(Window owner, string lastDirectory)
        {
            // Opens the shared DirectoryWindow in Single mode and hands back the chosen FolderPath
            // with the answer.
            DirectoryWindow window = new();
            // A null owner falls back to the application's main window, so the dialog still stays
            // in front of it. Every method here repeats this choice.
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as DirectoryViewModel).Reset();
            (window.DataContext as DirectoryViewModel).Mode = (int)DirectoryViewModel.ModeType.Single;
            // Reset has already run, so a null or empty lastDirectory leaves FolderPath as Reset
            // left it, and a non-empty one becomes the starting path.
            if (!String.IsNullOrEmpty(lastDirectory))
                (window.DataContext as DirectoryViewModel).FolderPath = lastDirectory;
            // After this returns, the window is closed but its view model still holds the answer
            // and the values read below.
            ShowModal(window);

            // FolderPath is copied whatever the answer, so an Undefined or Cancel result still
            // carries the field's last text. Callers check DialogResult before using it.
            return new AddFolderDialogResult()
            {
                DialogResult = ((window.DataContext as DirectoryViewModel).UserDialogResult),
                FolderPath = (window.DataContext as DirectoryViewModel).FolderPath
            };
        }

        // ImportFolderDialog

        public ImportFolderDialogResult ShowImportFoldersDialog(Window owner, string lastDirectory)
        {
            // Same window and seeding as ShowAddFolderDialog but in Import mode. FolderPath is
            // seeded from lastDirectory, while the result returns the separate ImportPath
            // property.
            DirectoryWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as DirectoryViewModel).Reset();
            (window.DataContext as DirectoryViewModel).Mode = (int)DirectoryViewModel.ModeType.Import;
            if (!String.IsNullOrEmpty(lastDirectory))
                (window.DataContext as DirectoryViewModel).FolderPath = lastDirectory;
            ShowModal(window);

            return new ImportFolderDialogResult()
            {
                DialogResult = ((window.DataContext as DirectoryViewModel).UserDialogResult),
                ImportPath = (window.DataContext as DirectoryViewModel).ImportPath
            };
        }

        // FindSharesDialog

        public FindSharesDialogResult ShowFindSharesDialog(Window owner, string lastDirectory)
        {
            // Same window in Share mode. Instead of a path, the result hands back the view model's
            // SharesList, read whatever the answer.
            DirectoryWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as DirectoryViewModel).Reset();
            (window.DataContext as DirectoryViewModel).Mode = (int)DirectoryViewModel.ModeType.Share;
            if (!String.IsNullOrEmpty(lastDirectory))
                (window.DataContext as DirectoryViewModel).FolderPath = lastDirectory;
            ShowModal(window);

            return new FindSharesDialogResult()
            {
                DialogResult = ((window.DataContext as DirectoryViewModel).UserDialogResult),
                SharesList = (window.DataContext as DirectoryViewModel).SharesList,
            };
        }

        // RegisterLicenseDialog

        public DialogResultBase ShowRegisterLicenseDialog(Window owner)
        {
            // Only the title is set here and only the answer comes back, so whatever the dialog
            // does with its input stays inside its view model.
            RegisterLicenseDialogWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as RegisterLicenseDialogViewModel).DialogTitle = "License";
            ShowModal(window);

            return new DialogResultBase()
            {
                DialogResult = ((window.DataContext as RegisterLicenseDialogViewModel).UserDialogResult),
            };
        }

        // UpdateDialog

        public DialogResultBase ShowUpdateDialog(Window owner, NewVersionInfo versionInfo)
        {
            // Passes the new version's details to the view model before showing. The caller learns
            // only the answer, which is Save or Cancel unless the view model changes its results.
            UpdateDialogWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as UpdateDialogViewModel).DialogTitle = "Update";
            (window.DataContext as UpdateDialogViewModel).VersionInfo = versionInfo;
            ShowModal(window);

            return new DialogResultBase()
            {
                DialogResult = ((window.DataContext as UpdateDialogViewModel).UserDialogResult),
            };
        }

        // ColumnSettingsDialog

        public DialogResultBase ShowColumnSettingsDialog(Window owner)
        {
            // Nothing is loaded before showing and only the answer is returned, so any column
            // changes stay with the view model.
            ColumnSettingsWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            ShowModal(window);

            return new DialogResultBase()
            {
                DialogResult = ((window.DataContext as ColumnSettingsViewModel).UserDialogResult),
            };
        }

        // FilterManagerDialog

        public DialogResultBase ShowFilterManagerDialog(Window owner, FilterGroup editFilterGroup = null)
        {
            FilterManagerWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            // A null editFilterGroup, the default, starts a new group. Otherwise the view model is
            // loaded from the given group before the window opens.
            if (editFilterGroup != null)
                (window.DataContext as FilterManagerViewModel).EditFilterGroup(editFilterGroup);
            else
                (window.DataContext as FilterManagerViewModel).NewFilterGroup();
            ShowModal(window);

            return new DialogResultBase()
            {
                DialogResult = ((window.DataContext as FilterManagerViewModel).UserDialogResult),
            };
        }

        // TaskDialog

        public DialogResultBase ShowTaskDialog(Window owner, Models.Task editTask)
        {
            TaskDialogWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            // A null editTask starts a new task. Otherwise the view model is filled from the given
            // task.
            if (editTask != null)
                (window.DataContext as TaskDialogViewModel).EditTask(editTask);
            else
                (window.DataContext as TaskDialogViewModel).NewTask();
            ShowModal(window);

            return new DialogResultBase()
            {
                DialogResult = ((window.DataContext as TaskDialogViewModel).UserDialogResult),
            };
        }

        // YesNoQuestionDialog

        public DialogResultBase ShowYesNoQuestionDialog(Window owner, string title, string question, string positiveLabel = "Yes", string negativeLabel = "No", bool showAskLater = false)
        {
            // Every display property is written on each call. The negative button is always made
            // visible, and the middle "Ask later" button appears only when showAskLater is true.
            // Its label is set even when the button stays collapsed.
            YesNoQuestionDialogWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as YesNoQuestionDialogViewModel).DialogTitle = title;
            (window.DataContext as YesNoQuestionDialogViewModel).Message = question;
            (window.DataContext as YesNoQuestionDialogViewModel).ShowNegative = Visibility.Visible;
            (window.DataContext as YesNoQuestionDialogViewModel).PositiveLabel = positiveLabel;
            (window.DataContext as YesNoQuestionDialogViewModel).NegativeLabel = negativeLabel;
            (window.DataContext as YesNoQuestionDialogViewModel).ShowMiddleOption = showAskLater ? Visibility.Visible : Visibility.Collapsed;
            (window.DataContext as YesNoQuestionDialogViewModel).MiddleLabel = "Ask later";

            ShowModal(window);

            return new DialogResultBase()
            {
                DialogResult = ((window.DataContext as YesNoQuestionDialogViewModel).UserDialogResult),
            };
        }

        // CustomizeEmailDialog

        public CustomizeEmailDialogResult ShowCustomizeEmailDialog(Window owner, string title, string to, string cc, string subject, string body)
        {
            // Fills the editor from separate To, Cc, subject and body strings. It returns those
            // four fields as the user left them, read regardless of the answer.
            CustomizeEmailDialogWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as CustomizeEmailDialogViewModel).DialogTitle = title;
            (window.DataContext as CustomizeEmailDialogViewModel).Setup(to, cc, subject, body);
            ShowModal(window);

            return new CustomizeEmailDialogResult()
            {
                DialogResult = ((window.DataContext as CustomizeEmailDialogViewModel).UserDialogResult),
                EmailTo = ((window.DataContext as CustomizeEmailDialogViewModel).EmailTo),
                EmailCC = ((window.DataContext as CustomizeEmailDialogViewModel).EmailCC),
                EmailSubject = ((window.DataContext as CustomizeEmailDialogViewModel).EmailSubject),
                EmailBody = ((window.DataContext as CustomizeEmailDialogViewModel).EmailBody),
            };
        }

        public CustomizeEmailDialogResult ShowCustomizeEmailDialog(Window owner, string title, EmailSettings emailSettings, string buttonCaption)
        {
            // Same dialog, seeded instead from an EmailSettings object and a caption for the
            // confirming button, both passed to Setup. It returns the same four fields.
            CustomizeEmailDialogWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as CustomizeEmailDialogViewModel).DialogTitle = title;
            (window.DataContext as CustomizeEmailDialogViewModel).Setup(emailSettings, buttonCaption);
            ShowModal(window);

            return new CustomizeEmailDialogResult()
            {
                DialogResult = ((window.DataContext as CustomizeEmailDialogViewModel).UserDialogResult),
                EmailTo = ((window.DataContext as CustomizeEmailDialogViewModel).EmailTo),
                EmailCC = ((window.DataContext as CustomizeEmailDialogViewModel).EmailCC),
                EmailSubject = ((window.DataContext as CustomizeEmailDialogViewModel).EmailSubject),
                EmailBody = ((window.DataContext as CustomizeEmailDialogViewModel).EmailBody),
            };
        }

        // ExcludeItemDialog

        public ExcludeItemDialogResult ShowExcludeItemDialog(Window owner, ExcludeItem.ExcludeType excludeType)
        {
            // Tells the view model which kind of item is excluded. The result carries the entered
            // value and its limit value, whatever the answer.
            ExcludeItemsWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as ExcludeItemsViewModel).DialogTitle = "Add exclusion";
            (window.DataContext as ExcludeItemsViewModel).ExcludeType = excludeType;
            ShowModal(window);

            return new ExcludeItemDialogResult()
            {
                DialogResult = ((window.DataContext as ExcludeItemsViewModel).UserDialogResult),
                ExcludeValue = ((window.DataContext as ExcludeItemsViewModel).ExcludeValue),
                LimitValue = ((window.DataContext as ExcludeItemsViewModel).LimitValue),
            };
        }

        // ExcludePrincipalDialog

        public ExcludePrincipalDialogResult ShowExcludePrincipalDialog(Window owner, Profile profile)
        {
            // profile must not be null, because its UseAltCredentials is read unconditionally
            // below.
            ExcludePrincipalWindow window = new();
            if (owner != null)
                window.Owner = owner;
            else
                window.Owner = Application.Current.MainWindow;
            (window.DataContext as ExcludePrincipalViewModel).DialogTitle = "Add exclusion";
            // the view model is a singleton: no account, SID or credentials of an earlier profile carry over
            (window.DataContext as ExcludePrincipalViewModel).AccountName = string.Empty;
            (window.DataContext as ExcludePrincipalViewModel).useAltCred = profile.UseAltCredentials;
            // The alternate username and password are copied into the view model only when the
            // profile uses alternate credentials.
            if (profile.UseAltCredentials)
            {
                (window.DataContext as ExcludePrincipalViewModel).useAltCred = true;
                (window.DataContext as ExcludePrincipalViewModel).altUsername = profile.AltUsername;
                (window.DataContext as ExcludePrincipalViewModel).altPass = profile.AltPassword;
            }

            ShowModal(window);

            // Returns the typed account name together with the view model's AccountSIDValue.
            return new ExcludePrincipalDialogResult()
            {
                DialogResult = ((window.DataContext as ExcludePrincipalViewModel).UserDialogResult),
                AccountName = ((window.DataContext as ExcludePrincipalViewModel).AccountName),
                AccountSIDValue = ((window.DataContext as ExcludePrincipalViewModel).AccountSIDValue),
            };
        }
    }
}
