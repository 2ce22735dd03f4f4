/*
 * Holds the editable email fields of a dialog as observable properties, filled through one of two
 * Setup overloads before display. The first overload copies the given recipients, subject and body
 * unchanged. The second builds a fixed test message addressed to the configured sender address and
 * replaces the save button caption.
 */
using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;


namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class CustomizeEmailDialogViewModel : DialogViewModelBase
    {
        [ObservableProperty]
        private string emailTo;

        [ObservableProperty]
        private string emailCC;

        [ObservableProperty]
        private string emailSubject;

        [ObservableProperty]
        private string emailBody;

        /// <summary>
        /// Stays "Save" unless the settings-based Setup overload supplies another caption.
        /// </summary>
        [ObservableProperty]
        private string saveButtonLabel = "Save";

        public CustomizeEmailDialogViewModel(ILogger<DialogViewModelBase> logger) : base(logger)
        {
        }

        public void Setup(string to, string cc, string subject, string body)
        {
            EmailTo = to;
            EmailCC = cc;
            EmailSubject = subject;
            EmailBody = body;
        }

        public void Setup(Utils.EmailHelper.EmailSettings emailSettings, string buttonCaption)
        {
            // The test message is addressed to the settings' From address, and any CC is cleared.
            EmailTo = emailSettings.FromEmail;
            EmailCC = string.Empty;
            EmailSubject = "Test message from NTFS Permissions Auditor";
            EmailBody = "Hello!" + System.Environment.NewLine + "I'm just checking that my email settings are working." + System.Environment.NewLine + "Have a nice day!";
            SaveButtonLabel = buttonCaption;
        }
    }
}
