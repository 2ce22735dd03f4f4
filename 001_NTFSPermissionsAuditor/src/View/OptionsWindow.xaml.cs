/*
 * Modal settings dialog that copies the static Options and Logger values into its own properties
 * for binding and writes them back only when SaveCommand passes its checks. The window is its own
 * DataContext, but the SMTP password travels through the smtpPwd control. SMTP fields are checked
 * by ValidateSMTP and saved only when a server name is given, while the auto-save, group-member
 * and logging flags are saved on every successful save. TestEmailSettings builds an EmailSettings
 * from the unsaved fields, asks EmailtoAddressWindow for recipients and sends one message through
 * EmailHelper.
 */
using GalaSoft.MvvmLight.Command;
using NTFSPermissionsAuditor.Utils;
using Syncfusion.Windows.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window
    {
        public ICommand SaveCommand { get; set; }
        public ICommand TestEmailSettings { get; set; }

        public bool AutoSave { get; set; }
        public bool GroupMemberState { get; set; }
        public bool EnableLogging { get; set; }

        public string SMTPServerName { get; set; }
        public string SMTPServerPort { get; set; }
        public string SMTPUserName { get; set; }
        /// <summary>
        /// Refreshed from smtpPwd.Password just before it is saved or used for a test, so edits in
        /// the control reach it only at those points.
        /// </summary>
        public string SMTPPassword { get; set; }

        public string SMTPEmailFrom { get; set; }
        public bool SMTPUseSSL { get; set; }

        public OptionsWindow()
        {
            InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.AutoSave = NTFSPermissionsAuditor.Utils.Options.AutoSaveReports;
            this.GroupMemberState = NTFSPermissionsAuditor.Utils.Options.GetGroupEmptyStatus;
            this.EnableLogging = NTFSPermissionsAuditor.Utils.Logger.LoggerEnabled;

            this.SMTPServerName = NTFSPermissionsAuditor.Utils.Options.SMTPServer;
            this.SMTPServerPort = NTFSPermissionsAuditor.Utils.Options.SMTPServerPort;
            this.SMTPUseSSL = NTFSPermissionsAuditor.Utils.Options.SMTPServerUseSSL;
            this.SMTPEmailFrom = NTFSPermissionsAuditor.Utils.Options.SMTPEmailFrom;
            this.SMTPUserName = NTFSPermissionsAuditor.Utils.Options.SMTPUserName;
            this.SMTPPassword = NTFSPermissionsAuditor.Utils.Options.SMTPUserPass;
            // The password is copied into smtpPwd here and read back from it on save and test,
            // instead of through the bound property.
            this.smtpPwd.Password = this.SMTPPassword;
            // Assigned after every property is loaded; the auto-properties raise no change
            // notifications, so bindings pick up these values only because the DataContext is set
            // last.
            this.DataContext = this;

            // With an empty server name every SMTP field, including a changed port or sender, is
            // left unsaved, and the dialog still closes.
            this.SaveCommand = new RelayCommand(() =>
            {
                if (!String.IsNullOrEmpty(this.SMTPServerName))
                {
                    // A failed check returns without closing and without saving anything,
                    // including the three flags below.
                    if (!ValidateSMTP())
                    {
                        return;
                    }
                    NTFSPermissionsAuditor.Utils.Options.SMTPServer = this.SMTPServerName;
                    NTFSPermissionsAuditor.Utils.Options.SMTPServerPort = this.SMTPServerPort;
                    NTFSPermissionsAuditor.Utils.Options.SMTPServerUseSSL = this.SMTPUseSSL;
                    NTFSPermissionsAuditor.Utils.Options.SMTPEmailFrom = this.SMTPEmailFrom;
                    NTFSPermissionsAuditor.Utils.Options.SMTPUserName = this.SMTPUserName;
                    this.SMTPPassword = this.smtpPwd.Password;
                    NTFSPermissionsAuditor.Utils.Options.SMTPUserPass = this.SMTPPassword;
                }

                NTFSPermissionsAuditor.Utils.Options.AutoSaveReports = this.AutoSave;
                NTFSPermissionsAuditor.Utils.Options.GetGroupEmptyStatus = this.GroupMemberState;
                NTFSPermissionsAuditor.Utils.Logger.LoggerEnabled = this.EnableLogging;
                // Closes the window and makes ShowDialog return true to the caller.
                this.DialogResult = true;
            });

            this.TestEmailSettings = new RelayCommand(TestEmail);

        }

        /// <summary>
        /// Tests the values currently typed in, not the saved ones. An empty server name shows a
        /// message and stops before the recipient window; int.Parse below follows ValidateSMTP's
        /// int.TryParse check on the same string.
        /// </summary>
        void TestEmail()
        {
            Utils.EmailHelper.EmailSettings emailSettings = new Utils.EmailHelper.EmailSettings();
            if (!String.IsNullOrEmpty(this.SMTPServerName))
            {
                if (!ValidateSMTP())
                {
                    return;
                }
                emailSettings.SMTPAddress = this.SMTPServerName;
                emailSettings.Port = int.Parse(this.SMTPServerPort);
                emailSettings.SSL = this.SMTPUseSSL;
                emailSettings.Username = this.SMTPUserName;
                this.SMTPPassword = this.smtpPwd.Password;
                emailSettings.Password = this.SMTPPassword;

                emailSettings.FromEmail = this.SMTPEmailFrom;
            }
            else
            {
                MessageBox.Show("SMTP server address is required!");
                return;
            }

            // These stay empty if the recipient window returns false, and an empty emailTo then
            // skips sending with no message shown.
            String emailTo = String.Empty;
            String emailCC = String.Empty;
            String emailSubject = String.Empty;
            String emailMsg = String.Empty;

            var wnd = new EmailtoAddressWindow();
            wnd.Owner = this;
            wnd.Setup("Test message", @"This is test message from NTFS Permissions Auditor Pro.");
            var result = wnd.ShowDialog();
            if (result.GetValueOrDefault())
            {
                emailTo = wnd.EmailTo;
                emailCC = wnd.EmailCC;
                emailSubject = wnd.EmailSubject;
                emailMsg = wnd.EmailMsg;
            }

            if (!String.IsNullOrEmpty(emailTo))
            {
                if (EmailHelper.SendEmail(emailSettings, emailTo, emailCC, emailSubject, emailMsg, null, null))
                {
                    System.Windows.MessageBox.Show("Test message sent successfully. Please check recipient mailbox.", "Test message sent", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    System.Windows.MessageBox.Show("Test message sending failed. Check your email settings.", "Test message failed", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
        }

        /// <summary>
        /// Checks that the port is present and parses as an int, and that a sender address is
        /// given; callers check the server name themselves. Each failed check shows its own box, so
        /// an empty port and an empty sender give two boxes in a row. Any int passes, for example
        /// "0" or "-5".
        /// </summary>
        private Boolean ValidateSMTP()
        {
            Boolean isValid = true;
            if (String.IsNullOrEmpty(this.SMTPServerPort))
            {
                isValid = false;
                MessageBox.Show("SMTP server port is required!");
            }
            else
            {
                int port = -1;
                if (!int.TryParse(this.SMTPServerPort, out port))
                {
                    MessageBox.Show("Invalid SMTP server port!");
                    isValid = false;
                }
            }
            if (String.IsNullOrEmpty(this.SMTPEmailFrom))
            {
                isValid = false;
                MessageBox.Show("Email sender's address is required!");
            }
            return isValid;
        }

        /// <summary>
        /// Hands Logger.AppDataPath to Process.Start and does nothing when the path is null or
        /// empty; a failure to start is logged through ExceptionHelperLog instead of being thrown.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var appDataFolder = Logger.AppDataPath;
                if (!String.IsNullOrEmpty(appDataFolder))
                {
                    System.Diagnostics.Process.Start(appDataFolder);
                }
            }
            catch (Exception ex)
            {
                ExceptionHelperLog.Log(ex, "Cannot open log file folder!");
            }
        }
    }
}
