/*
 * Copies the stored user settings into observable properties for the settings view and writes them
 * back only when Save runs; LoadSettings can run again to pick up values changed elsewhere. The
 * SMTP values are checked by ValidateSMTP before Save stores them or TestEmail sends a message
 * with them. Reading and writing the SMTP password are each wrapped so a failure is logged and the
 * rest of the load or save goes on. Email dialogs open through IDialogFacade, and license
 * registration is passed to MainViewModel.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.ViewModels;

/* View model for the settings view. The values are edited here and written on Save.
 */
public partial class SettingsViewModel : ViewModelBaseWithId
{
    /// <summary>
    /// Overrides the base id with the fixed settings id from MainViewModel.
    /// </summary>
    public override int ViewModelId => _viewModelId;
    private int _viewModelId = MainViewModel.SettingsViewModelId;

    private readonly ILogger<SettingsViewModel> _log;
    private readonly IDialogFacade _dialog;
    private readonly UserSettingsHelper _settings;

    #region General

    [ObservableProperty]
    private bool autoSaveReports;

    [ObservableProperty]
    private bool getGroupEmptyStatus;

    /// <summary>
    /// Stored as entered; no range is checked here.
    /// </summary>
    [ObservableProperty]
    private int maxInlineGroupMemberExpansion;

    [ObservableProperty]
    private bool autoUpdateCheck;

    [ObservableProperty]
    private bool hideNIS2Features;

    #endregion

    #region Export

    [ObservableProperty]
    private bool exportIncludeMetadata;

    [ObservableProperty]
    private bool exportExcludeEmptyMetadataFields;

    [ObservableProperty]
    private bool improveExportPerformance;

    [ObservableProperty]
    private bool exportIncludeCellBorders;

    [ObservableProperty]
    private bool exportSplitByTopFolder;

    [ObservableProperty]
    private bool exportIncludeMembers;

    [ObservableProperty]
    private bool exportExcludeMembersFromMain;

    #endregion

    #region Email

    private string _smtpServer;
    public string SMTPServer { get => _smtpServer; set => SetProperty(ref _smtpServer, value); }

    /// <summary>
    /// Kept as text for the input box; ValidateSMTP checks it parses as an int before it is used or
    /// stored.
    /// </summary>
    private string _smtpServerPort;
    public string SMTPServerPort { get => _smtpServerPort; set => SetProperty(ref _smtpServerPort, value); }

    private bool _smtpServerUseSSL;
    public bool SMTPServerUseSSL { get => _smtpServerUseSSL; set => SetProperty(ref _smtpServerUseSSL, value); }

    private string _smtpEmailFrom;
    public string SMTPEmailFrom { get => _smtpEmailFrom; set => SetProperty(ref _smtpEmailFrom, value); }

    private string _smtpDefaultEmailRecipient;
    public string SMTPDefaultEmailRecipient { get => _smtpDefaultEmailRecipient; set => SetProperty(ref _smtpDefaultEmailRecipient, value); }

    private string _smtpUserName;
    public string SMTPUserName { get => _smtpUserName; set => SetProperty(ref _smtpUserName, value); }

    // Written by the view's PasswordBox on every change, so it is kept here and stored on Save.
    private string _smtpUserPass;
    public string SMTPUserPass { get => _smtpUserPass; set => SetProperty(ref _smtpUserPass, value); }

    [ObservableProperty]
    private string customEmailBodyText;

    #endregion

    /// <summary>
    /// Shown only; it is read from App and never written here.
    /// </summary>
    public string DatabaseLocation => App.DbLocation;

    public SettingsViewModel(
        ILogger<SettingsViewModel> logger,
        IDialogFacade dialogFacade,
        UserSettingsHelper userSettings)
    {
        _log = logger;
        _dialog = dialogFacade;
        _settings = userSettings;

        // The form starts with the stored values.
        LoadSettings();
    }

    /// <summary>
    /// Reads the stored settings (again when the view is shown: a report's export menu writes some of them).
    /// </summary>
    public void LoadSettings()
    {
        // Every property is overwritten, so edits not yet saved are lost when this runs again.
        AutoSaveReports = _settings.AutoSaveReports;
        GetGroupEmptyStatus = _settings.GetGroupEmptyStatus;
        MaxInlineGroupMemberExpansion = _settings.MaxInlineGroupMemberExpansion;
        AutoUpdateCheck = _settings.AutoUpdateCheck;
        HideNIS2Features = _settings.HideNIS2Features;

        ExportIncludeMetadata = _settings.ExportIncludeMetadata;
        ExportExcludeEmptyMetadataFields = _settings.ExportExcludeEmptyMetadataFields;
        ImproveExportPerformance = _settings.ImproveExportPerformance;
        ExportIncludeCellBorders = _settings.ExportIncludeCellBorders;
        ExportSplitByTopFolder = _settings.ExportSplitByTopFolder;
        ExportIncludeMembers = _settings.ExportIncludeMembers;
        ExportExcludeMembersFromMain = _settings.ExportExcludeMembersFromMain;

        SMTPServer = _settings.SMTPServer;
        SMTPServerPort = _settings.SMTPServerPort;
        SMTPServerUseSSL = _settings.SMTPServerUseSSL;
        SMTPEmailFrom = _settings.SMTPEmailFrom;
        SMTPDefaultEmailRecipient = _settings.SMTPDefaultEmailRecipient;
        SMTPUserName = _settings.SMTPUserName;
        CustomEmailBodyText = _settings.CustomEmailBodyText;
        try
        {
            // If the stored password cannot be read, the form shows an empty one; a later Save
            // with a server set then stores that empty value.
            SMTPUserPass = _settings.SMTPUserPass;
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to read the SMTP password.");
            SMTPUserPass = string.Empty;
        }
    }

    [RelayCommand]
    private void Save()
    {
        // The SMTP values are checked and stored only when a server is given.
        if (!string.IsNullOrEmpty(SMTPServer))
        {
            // A failed check returns before anything is written, so none of the other settings
            // below are stored either.
            if (!ValidateSMTP())
            {
                return;
            }

            _settings.SMTPServer = SMTPServer;
            _settings.SMTPServerPort = SMTPServerPort;
            _settings.SMTPServerUseSSL = SMTPServerUseSSL;
            _settings.SMTPEmailFrom = SMTPEmailFrom;
            // The stored password takes the stored user name, so the name goes first.
            _settings.SMTPUserName = SMTPUserName;
            try
            {
                // A failed password write is reported but Save goes on with the rest.
                _settings.SMTPUserPass = SMTPUserPass;
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "Failed to store the SMTP password.");
                MessageBox.Show("The SMTP password could not be stored: " + ex.Message, "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // These two are stored whether or not a server is set.
        _settings.SMTPDefaultEmailRecipient = SMTPDefaultEmailRecipient;
        _settings.CustomEmailBodyText = CustomEmailBodyText;

        // The general and export values are written with no checks.
        _settings.AutoSaveReports = AutoSaveReports;
        _settings.GetGroupEmptyStatus = GetGroupEmptyStatus;
        _settings.MaxInlineGroupMemberExpansion = MaxInlineGroupMemberExpansion;
        _settings.AutoUpdateCheck = AutoUpdateCheck;
        _settings.HideNIS2Features = HideNIS2Features;

        _settings.ExportIncludeMetadata = ExportIncludeMetadata;
        _settings.ExportExcludeEmptyMetadataFields = ExportExcludeEmptyMetadataFields;
        _settings.ImproveExportPerformance = ImproveExportPerformance;
        _settings.ExportIncludeCellBorders = ExportIncludeCellBorders;
        _settings.ExportSplitByTopFolder = ExportSplitByTopFolder;
        _settings.ExportIncludeMembers = ExportIncludeMembers;
        _settings.ExportExcludeMembersFromMain = ExportExcludeMembersFromMain;
    }

    /// <summary>
    /// Sends a test message with the values now in the form, so they can be tried before saving.
    /// </summary>
    [RelayCommand]
    private void TestEmail(object owner)
    {
        // The server is checked here because ValidateSMTP does not check it.
        if (string.IsNullOrEmpty(SMTPServer))
        {
            MessageBox.Show("SMTP server address is required!");
            return;
        }
        if (!ValidateSMTP())
        {
            return;
        }

        // ValidateSMTP has confirmed the port parses as an int, so int.Parse does not fail on it
        // here.
        var emailSettings = new EmailHelper.EmailSettings
        {
            SMTPAddress = SMTPServer,
            Port = int.Parse(SMTPServerPort),
            SSL = SMTPServerUseSSL,
            Username = SMTPUserName,
            Password = SMTPUserPass,
            FromEmail = SMTPEmailFrom
        };

        // The command parameter must be the owning Window, or the cast throws.
        var result = _dialog.ShowCustomizeEmailDialog((Window)owner, "Test email", emailSettings, "Send");
        // Nothing is sent if the dialog is cancelled or no recipient is given.
        if (result.DialogResult != DialogResult.Save || string.IsNullOrEmpty(result.EmailTo))
        {
            return;
        }

        // SendEmail reports success as a bool; either outcome is shown to the user.
        if (EmailHelper.SendEmail(emailSettings, result.EmailTo, result.EmailCC, result.EmailSubject, result.EmailBody))
        {
            MessageBox.Show("Test message sent successfully. Please check recipient mailbox.", "Test message sent", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else
        {
            MessageBox.Show("Test message sending failed. Check your email settings.", "Test message failed", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Edits the default recipient and the custom text of report emails.
    /// </summary>
    [RelayCommand]
    private void CustomizeEmail(object owner)
    {
        // The new recipient and body stay in the form until Save stores them.
        var result = _dialog.ShowCustomizeEmailDialog((Window)owner, "Report email", SMTPDefaultEmailRecipient, string.Empty, string.Empty, CustomEmailBodyText);
        if (result.DialogResult == DialogResult.Save)
        {
            SMTPDefaultEmailRecipient = result.EmailTo;
            CustomEmailBodyText = result.EmailBody;
        }
    }

    [RelayCommand]
    private void RegisterLicense(object owner)
    {
        App.ServiceProvider.GetRequiredService<MainViewModel>().RegisterLicense(owner);
    }

    /// <summary>
    /// Every check runs and shows its own message, e.g. an empty port and an empty sender give two
    /// message boxes and false; the server is left to the callers.
    /// </summary>
    private bool ValidateSMTP()
    {
        bool isValid = true;
        if (string.IsNullOrEmpty(SMTPServerPort))
        {
            isValid = false;
            MessageBox.Show("SMTP server port is required!");
        }
        else if (!int.TryParse(SMTPServerPort, out _))
        {
            isValid = false;
            MessageBox.Show("Invalid SMTP server port!");
        }
        if (string.IsNullOrEmpty(SMTPEmailFrom))
        {
            isValid = false;
            MessageBox.Show("Email sender's address is required!");
        }
        return isValid;
    }
}
