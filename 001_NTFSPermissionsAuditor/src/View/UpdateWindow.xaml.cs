/*
 * Shows the changelog and version of an available update. On the install command it downloads the
 * matching installer into the temp folder while updating a progress bar, then runs the installer
 * and ends the process. The window is its own data context, so the XAML binds straight to its
 * properties and command. IsInstalling blocks the command while a download runs, and the code
 * shown resets it only when the download fails.
 */
using NTFSPermissionsAuditor.ViewModel;
using Syncfusion.Windows.Shared;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
	/// <summary>
	/// Interaction logic for UpdateWindow.xaml
	/// </summary>
	public partial class UpdateWindow : Window
	{
		public string ChangeText { get; set; }

        public string VersionText { get; set; }

        public ICommand InstallCommand { get; set; }

        public bool IsInstalling { get; set; }

		public UpdateWindow(MainViewModel.NewVersionInfo updateInfo)
		{
			this.InitializeComponent();
			SkinStorage.SetVisualStyle(this, "Metro");
			this.DataContext = this;
            ChangeText = updateInfo.Changelog;
            VersionText = updateInfo.Version;
            // The command can run only while no download is in progress.
            InstallCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => InstallNewVersion(), () => { return !IsInstalling; });
        }

        private void InstallNewVersion()
        {
            IsInstalling = true;
            progressBar.Visibility = Visibility.Visible;
            string installerName = string.Empty;

            installerName = "NTFSPermissionsAuditor_" + VersionText + ".exe";

            Uri uri = new Uri("https://downloads.example/download/" + installerName);

            string tempFilePath = Path.Combine(Path.GetTempPath(), installerName);

            WebClient wC = new WebClient();
            wC.DownloadProgressChanged += OnDownloadProgressChanged;
            wC.DownloadFileCompleted += OnDownloadComplete;
            // The temp path is also passed as the user state, so the completion handler can start
            // the installer from it.
            wC.DownloadFileAsync(uri, tempFilePath, tempFilePath);
        }

        private void OnDownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            progressBar.Value = e.ProgressPercentage;
        }

        private void OnDownloadComplete(object sender, AsyncCompletedEventArgs e)
        {
            WebClient client = (WebClient)sender;
            client.DownloadProgressChanged -= OnDownloadProgressChanged;
            client.DownloadFileCompleted -= OnDownloadComplete;
            if (e.Error != null)
            {
                MessageBox.Show("The update could not be downloaded: " + e.Error.Message, "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
                progressBar.Visibility = Visibility.Collapsed;
                IsInstalling = false;
                return;
            }
            // A cancelled download ends the process without starting the installer.
            if (e.Cancelled)
            { 
                Environment.Exit(1);
            }
            // The downloaded installer is started with the /S argument, and the app exits with
            // code 1 right after starting it.
            Process.Start(new ProcessStartInfo(e.UserState.ToString(), "/S") { CreateNoWindow=true});
            Environment.Exit(1);
        }
	}
}
