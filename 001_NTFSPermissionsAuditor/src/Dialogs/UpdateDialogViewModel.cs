/*
 * Drives the update dialog. Setting VersionInfo fills in the version text and the changelog.
 * Install then downloads the versioned installer into the temp folder asynchronously and reports
 * its progress. When the download completes, the installer is started and the application shuts
 * down. If the download fails, the Install button is enabled again.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Models;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Input;
using NTFSPermissionsAuditor.Utils;


namespace NTFSPermissionsAuditor.Dialogs;

public class UpdateDialogViewModel : DialogViewModelBase
{
    private int _progress;
    private bool _isInstalling;
    private string _versionText;
    private string _changeText;

    // Public properties for binding
    public NewVersionInfo VersionInfo
    {
        // This property can only be set. Each set resets IsInstalling. The changelog becomes one
        // bulleted line per entry: ["Fix A","Fix B"] gives "- Fix A", a newline, then "- Fix B". A
        // null value clears both texts.
        set
        {
            IsInstalling = false;

            if (value != null)
            {
                VersionText = value.Version;
                ChangeText = "- " + string.Join(Environment.NewLine + "- ", value.Changelog);
                
            }
            else
            {
                VersionText = string.Empty;
                ChangeText = string.Empty;
            }
        }
    }
    public int Progress { get => _progress; set => SetProperty(ref _progress, value); }
    public bool CanInstall { get => _canInstall; set => SetProperty(ref _canInstall, value); }
    public bool IsInstalling { get => _isInstalling; set => SetProperty(ref _isInstalling, value); }
    public string VersionText { get => _versionText; set => SetProperty(ref _versionText, value); }
    public string ChangeText { get => _changeText; set => SetProperty(ref _changeText, value); }

    // Command for Install button
    public ICommand InstallCmd { get; private set; }

    private bool _canInstall = true;

    // Constructor
    public UpdateDialogViewModel(ILogger<UpdateDialogViewModel> logger) : base(logger)
    {
        // The command can run only while no installation is in progress.
        InstallCmd = new RelayCommand(Install, () => !IsInstalling);
    }

    private void Install()
    {
        CanInstall = false;
        IsInstalling = true;

        string url = string.Empty;
        string exeName = string.Empty;

        // The file name is taken from the displayed version: VersionText "2.1" gives
        // "NTFSPermissionsAuditor_2.1.exe", saved under the user's temp path.
        exeName = $"NTFSPermissionsAuditor_{VersionText}.exe";
        url = $"https://updates.example/download/{exeName}";

        Uri uri = new(url);
        string filePath = Path.Combine(Path.GetTempPath(), exeName);

        WebClient client = new();
        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
        client.DownloadFileCompleted += new AsyncCompletedEventHandler(OnDownloadComplete);
        // The file path is passed as the user state, and OnDownloadComplete reads it back from
        // e.UserState to start the installer.
        client.DownloadFileAsync(uri, filePath, filePath);
    }

    private void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
    {
        WebClient client = (WebClient)sender;

        // The handlers are detached so that the client no longer calls back into this view model
        // after the download ends.
        client.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(OnDownloadProgressChanged);
        client.DownloadFileCompleted -= new AsyncCompletedEventHandler(OnDownloadComplete);

        // On error, the failure is logged and shown, and the install controls are restored so the
        // user can try again.
        if (e.Error != null)
        {
            _log.LogError(e.Error, "Update download failed");
            MessageBox.Show("The update could not be downloaded: " + e.Error.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
            IsInstalling = false;
            CanInstall = true;
            return;
        }

        if (e.Cancelled)
        {
            Application.Current.Shutdown(1); //kill
        }

        // Starts the downloaded installer with the "/S" argument and no window, then shuts the
        // application down with exit code 1.
        Process.Start(
           new ProcessStartInfo((string)e.UserState, "/S")
           {
               CreateNoWindow = true
           });

        Application.Current.Shutdown(1); // kill app
    }

    private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
    {
        // Receives a percentage from 0 to 100 for the progress binding.
        Progress = e.ProgressPercentage;
    }
}
