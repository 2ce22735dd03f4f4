/*
 * Lets the user pick an Active Directory user, computer or group and hands its name and SID back
 * to the caller. The view model searches for domains in the background when it is created; if none
 * are found it shows a warning and raises FailedEvent, which closes the window with DialogResult
 * false. Pressing OK searches with ADUtils.FindADAccounts. One match fills ADAccountName and
 * AccountSID and raises CloseEvent, which closes the window with DialogResult true. Several
 * matches switch the dialog to a list to pick from, and errors appear as message boxes through
 * ErrorMessageEvent.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
	/// <summary>
	/// Interaction logic for SelectADAccountDialog.xaml
	/// </summary>
	public partial class SelectADAccountDialog : Window
	{
		/// <summary>
		/// The caller reads ADAccountName and AccountSID from this after ShowDialog returns true.
		/// </summary>
		public SelectADAccountViewModel ViewModel;
		public SelectADAccountDialog()
		{
			InitializeComponent();

			ViewModel = new SelectADAccountViewModel();
			DataContext = ViewModel;

			((SelectADAccountViewModel)DataContext).CloseEvent += CloseDialog;
			((SelectADAccountViewModel)DataContext).FailedEvent += CloseDialogFail;
			((SelectADAccountViewModel)DataContext).ErrorMessageEvent += SelectADAccountDialog_ErrorMessageEvent;
		}

		private void SelectADAccountDialog_ErrorMessageEvent(object sender, SelectADAccountViewModel.MessageEventArgs e)
		{
			MessageBox.Show(e.Message, e.Title, MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.OK);
		}

		private void CloseDialog(object sender, EventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void CloseDialogFail(object sender, EventArgs e)
		{
			DialogResult = false;
			Close();
		}

		/// <summary>
		/// Detaches the three handlers attached in the constructor, so the view model no longer
		/// refers to this window after it closes.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			((SelectADAccountViewModel)DataContext).CloseEvent -= CloseDialog;
			((SelectADAccountViewModel)DataContext).FailedEvent -= CloseDialogFail;
			((SelectADAccountViewModel)DataContext).ErrorMessageEvent -= SelectADAccountDialog_ErrorMessageEvent;
		}
	}

	public partial class SelectADAccountViewModel : ObservableObject
	{
		/// <summary>
		/// A change to this field or to SelectedMultiAccount re-evaluates OkCanExecute, which
		/// enables or disables OK.
		/// </summary>
		[ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand))]    string aDAccountName;
		[ObservableProperty]    string accountSID;
		[ObservableProperty]    bool processing;
		[ObservableProperty]    string processingMessage;
		[ObservableProperty]    ObservableCollection<string> domainList = new ObservableCollection<string>();
		[ObservableProperty]    string selectedDomain;
		[ObservableProperty]    ObservableCollection<string> typeList;
		[ObservableProperty]    string selectedType;
		[ObservableProperty]    bool multiResults = false;
		/// <summary>
		/// This computed property raises no change of its own; OnMultiResultsChanged raises it
		/// whenever MultiResults flips.
		/// </summary>
		public bool ShowSingle { get { return !MultiResults; } }
		[ObservableProperty]    ObservableCollection<AccountData> multiAccounts;
		[ObservableProperty, NotifyCanExecuteChangedFor(nameof(OkCommand))]    AccountData selectedMultiAccount;

		// Alternative credentials
		public bool useAltCred { get; set; }
		/// <summary>
		/// Passed to the search only when useAltCred is true; otherwise empty strings are sent.
		/// </summary>
		public string altUsername { get; set; } = string.Empty;
		public string altPass { get; set; } = string.Empty;

		public event EventHandler CloseEvent;
		public event EventHandler FailedEvent;
		public event EventHandler<MessageEventArgs> ErrorMessageEvent;

		public SelectADAccountViewModel()
		{
			TypeList = new ObservableCollection<string>() { "User", "Computer", "Group" };
			SelectedType = TypeList.FirstOrDefault();

			// The constructor returns at the first await inside LoadDomains while the domain
			// search is still running, with Processing set to true.
			LoadDomains();
		}

		private void Select()
		{
			// In single mode the typed name is searched. In list mode the entry chosen from the
			// earlier search is taken directly, with no new lookup.
			if (!MultiResults)
			{
				if (!string.IsNullOrEmpty(ADAccountName))
				{
					// Not awaited here; ValidateAccountAsync reports every outcome itself, through
					// events or its own catch block.
					ValidateAccountAsync();
				}
				else
				{
					MessageEventArgs messageEventArgs = new MessageEventArgs();
					messageEventArgs.Message = "Please select the account you want to exclude!";
					messageEventArgs.Title = "No value";

					ErrorMessageEvent?.Invoke(this, messageEventArgs);
				}
			}
			else
			{
				// SelectedMultiAccount is set here, because OkCanExecute allows list mode only
				// when an entry is selected.
				this.ADAccountName = SelectedMultiAccount.AccountName;
				this.AccountSID = SelectedMultiAccount.Sid.ToString();
				CloseEvent?.Invoke(this, new EventArgs());
			}
		}

		private async Task ValidateAccountAsync()
		{
			ProcessingMessage = $"Please wait...\nSearching for account with name '{ADAccountName}' in '{SelectedDomain}'...";
			Processing = true;
			try
			{
				var accountList = await Task.Run(() =>
				{
					// The directory query runs on a thread pool thread, so the dialog stays
					// responsive while it searches.
					return ADUtils.FindADAccounts(SelectedDomain, SelectedType, ADAccountName, 
						useAltCred ? altUsername: string.Empty, useAltCred ? altPass: string.Empty);
				});
				if (accountList.Count == 0)
				{
					MessageEventArgs messageEventArgs = new MessageEventArgs() { Message = "No account found!", Title = "Empty results" };
					ErrorMessageEvent?.Invoke(this, messageEventArgs);
				}
				else if (accountList.Count == 1)
				{
					this.ADAccountName = accountList[0].AccountName;
					this.AccountSID = accountList[0].Sid.ToString();
					CloseEvent?.Invoke(this, new EventArgs());
				}
				else
				{
					MultiResults = true;
					MultiAccounts = new ObservableCollection<AccountData>(accountList);
					// Clearing the name re-evaluates OkCanExecute, so OK stays disabled until an
					// entry in the new list is selected.
					this.ADAccountName = string.Empty;
				}
			}
			catch (Exception ex)
			{
				GlobalLogger.LogError(ex, "Failed to validate account name!");
				MessageEventArgs messageEventArgs = new MessageEventArgs() { Message = "Failed to validate account name!\nError: " + ex.Message, Title = "Failed" };
				ErrorMessageEvent?.Invoke(this, messageEventArgs);
			}
			finally
			{
				Processing = false;
			}
		}

		private async void LoadDomains()
		{
			GlobalLogger.LogDebug("Start LoadDomains");
			ProcessingMessage = "Please wait...\nSearching all available AD domains...";
			Processing = true;
			try
			{
				var getDomainTask = Task.Run(() =>
				{
					return ADUtils.GetAvailableDomains();
				});
				GlobalLogger.LogDebug("LoadDomains: await task");
				var list = await getDomainTask;
				// A null list is skipped and DomainList stays empty, which the finally block then
				// treats as no domain found.
				if (list != null)
				{
					GlobalLogger.LogDebug("LoadDomains: process results");
					DomainList.Clear();
					foreach (var d in list)
					{
						DomainList.Add(d);
					}

					GlobalLogger.LogDebug("LoadDomains: set selected domain");
					SelectedDomain = DomainList.FirstOrDefault();
				}
			}
			catch (Exception ex)
			{
				GlobalLogger.LogError(ex, "Load domains failed!");
			}
			finally
			{
				Processing = false;
				// This block also runs after an exception, so any failure to find at least one
				// domain ends in a warning followed by FailedEvent, which closes the dialog.
				if (DomainList.Count == 0)
				{
					GlobalLogger.LogDebug("LoadDomains: DomainList.Count = 0");
					MessageEventArgs messageEventArgs = new MessageEventArgs();
					messageEventArgs.Message = "Could not find any AD domain!";
					messageEventArgs.Title = "No AD domain found";

					ErrorMessageEvent?.Invoke(this, messageEventArgs);

					FailedEvent?.Invoke(this, new EventArgs());
				}
			}
		}

		#region Commands

		[RelayCommand(CanExecute = nameof(OkCanExecute))]
		private void Ok()
		{
			Select();
		}
		private bool OkCanExecute()
		{
			// For example, a typed name "jdoe" in single mode enables OK. In list mode OK needs a
			// selected entry, whatever the name field holds.
			return (!string.IsNullOrEmpty(ADAccountName) && !MultiResults) || (MultiResults && SelectedMultiAccount != null);
		}


		#endregion

		#region Events

		public class MessageEventArgs : EventArgs
		{
			public string Message { get; set; }
			public string Title { get; set; }
		}

		// When MultiResults changes, calling OnPropertyChanged to properly update XAML bindings
		partial void OnMultiResultsChanged(bool value)
		{
			OnPropertyChanged(nameof(ShowSingle));
		}

		#endregion

	}
}
