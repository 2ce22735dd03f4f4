/*
 * Lets the user enter a license key or load one from a text file, and registers it through the
 * injected LicenseHelper when the dialog saves. The window class only builds its XAML. The view
 * model holds the key, strips whitespace from loaded files and reports loading or registration
 * errors through FailedMessage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NTFSPermissionsAuditor.Utils;
using System;
using System.IO;
using System.Linq;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
	/// <summary>
	/// Interaction logic for RegisterLicenseDialogWindow.xaml
	/// </summary>
	public partial class RegisterLicenseDialogWindow : Window
	{
		public RegisterLicenseDialogWindow()
		{
			InitializeComponent();
		}
	}

    public partial class RegisterLicenseDialogViewModel : DialogViewModelBase
    {
		private readonly LicenseHelper _license;
		[ObservableProperty]
		private string licenseKey;

		private string _failedMessage;
		public string FailedMessage { get => _failedMessage; set => SetProperty(ref _failedMessage, value); }

		public RegisterLicenseDialogViewModel(ILogger<DialogViewModelBase> logger, LicenseHelper licenseHelper) : base(logger)
		{
			_license = licenseHelper;
		}

		[RelayCommand]
		private void LoadLicenseKeyFromFile()
		{
			var openFileDialog = new OpenFileDialog
			{
				Title = "Select license key file",
				Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*"
			};

			if (openFileDialog.ShowDialog() != true)
			{
				return;
			}

			try
			{
				var fileInfo = new FileInfo(openFileDialog.FileName);
				// The size is checked before reading, so a large file is never loaded into memory.
				// Anything over 10240 bytes is rejected and LicenseKey keeps its previous value.
				if (fileInfo.Length > 10240L)
				{
					FailedMessage = "Selected file is too large to be a license key file.";
					return;
				}

				// Read the file and sanitize the license key (remove whitespace, line breaks)
				var fileContent = File.ReadAllText(openFileDialog.FileName);
				// Every whitespace character is dropped, including inner ones, so a file holding "
				// AB CD\r\n" yields "ABCD".
				LicenseKey = new string(fileContent.Where(c => !char.IsWhiteSpace(c)).ToArray());

				FailedMessage = string.Empty;
				_log.LogDebug("License key loaded from file: {FileName}", openFileDialog.FileName);
			}
			catch (Exception ex)
			{
				_log.LogError(ex, "Failed to load license key from file!");
				FailedMessage = $"Failed to read the file: {ex.Message}";
			}
		}

		/// <summary>
		/// Returns true only when registration succeeds. An empty key returns false without setting
		/// FailedMessage. A failed registration appends the helper's message when there is one,
		/// giving "Failed! &lt;message&gt;".
		/// </summary>
		public override bool SaveData(object owner)
		{
			if (!string.IsNullOrEmpty(LicenseKey))
			{
				var result = _license.RegisterLicense(LicenseKey);
				if (!result.Ok)
				{
					FailedMessage = "Failed!" + (!string.IsNullOrEmpty(result.Message) ? $" {result.Message}" : "");
				}
				return result.Ok;
			}
			else
			{
				return false;
			}
		}
	}
}
