/*
 * Backs a dialog that resolves an Active Directory account name to a name and SID. The constructor
 * fills the account types and starts loading domains on a background task. The user then enters a
 * name, and OkCommand runs Select, which hands the lookup to ValidateAccount on another background
 * task. A single match fills ADAccountName and AccountSID and raises CloseEvent. Several matches
 * switch MultiResults on and fill MultiAccounts, so the user picks one and OkCommand runs Select
 * again to copy it. Processing and ProcessingMessage describe the running background work, and
 * failures reach the view through ErrorMessageEvent and FailedEvent.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Command;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.Core;
using System.Linq;
using System.Threading.Tasks;
using System;

namespace NTFSPermissionsAuditor.ViewModel
{
    public class SelectADAccountViewModel : ViewModelBase
    {
        /// <summary>
        /// Event to call the close window
        /// </summary>
        public event EventHandler CloseEvent;
        /// <summary>
        /// Event to call when the load domains operations failed
        /// </summary>
        public event EventHandler FailedEvent;
        /// <summary>
        /// Event to show message box
        /// </summary>
        public event EventHandler<MessageEventArgs> ErrorMessageEvent;

        private RelayCommand _okCommand;
        /// <summary>
        /// Returns a command that validate and close the edit form.
        /// </summary>
        public RelayCommand OkCommand
        {
            get
            {
                // Created on first access. Because && binds tighter than ||, this means (a name is
                // entered and MultiResults is off) or (MultiResults is on and a row is picked).
                // With three matches listed and no row chosen, OK stays disabled.
                return _okCommand
                    ?? (_okCommand = new RelayCommand(Select, () => !string.IsNullOrEmpty(ADAccountName) && !MultiResults || (MultiResults && SelectedMultiAccount != null)));
            }
        }

        /// <summary>
        /// When true, altUsername and altPass go to the AD search; otherwise empty strings are
        /// passed.
        /// </summary>
        public bool useAltCred { get; set; }

        /// <summary>
        /// The <see cref="ADAccountName" /> property's name.
        /// </summary>
        public const string ADAccountNamePropertyName = "ADAccountName";

        private string _accountName = string.Empty;
        /// <summary>
        /// Property for the AD account name
        /// </summary>
        public string ADAccountName
        {
            get
            {
                return _accountName;
            }

            set
            {
                Set<string>(ADAccountNamePropertyName, ref _accountName, value);
            }
        }

        /// <summary>
        /// The <see cref="AccountSID" /> property's name.
        /// </summary>
        public const string AccountSIDPropertyName = "AccountSID";

        private string _accountSID = string.Empty;
        /// <summary>
        /// Property for the selected account SID
        /// </summary>
        public string AccountSID
        {
            get
            {
                return _accountSID;
            }

            set
            {
                Set<string>(AccountSIDPropertyName, ref _accountSID, value);
            }
        }

        /// <summary>
        /// The <see cref="Processing" /> property's name.
        /// </summary>
        public const string ProcessingPropertyName = "Processing";

        private bool _processing = false;
        /// <summary>
        /// Property for processing status
        /// </summary>
        public bool Processing
        {
            get
            {
                return _processing;
            }

            set
            {
                Set<bool>(ProcessingPropertyName, ref _processing, value);
            }
        }

        /// <summary>
        /// The <see cref="ProcessingMessage" /> property's name.
        /// </summary>
        public const string ProcessingMessagePropertyName = "ProcessingMessage";

        /// <summary>
        /// Text shown with the busy state; LoadDomains and ValidateAccount each set it before
        /// setting Processing.
        /// </summary>
        private string _processingMessage = string.Empty;
        /// <summary>
        /// Property for processing status name
        /// </summary>
        public string ProcessingMessage
        {
            get
            {
                return _processingMessage;
            }

            set
            {
                Set<string>(ProcessingMessagePropertyName, ref _processingMessage, value);
            }
        }

        /// <summary>
        /// The <see cref="DomainList" /> property's name.
        /// </summary>
        public const string DomainListPropertyName = "DomainList";

        private ObservableCollection<string> _domainList = new ObservableCollection<string>();
        /// <summary>
        /// Property for domains list
        /// </summary>
        public ObservableCollection<string> DomainList
        {
            get
            {
                return _domainList;
            }

            set
            {
                Set<ObservableCollection<string>>(DomainListPropertyName, ref _domainList, value);
            }
        }

        /// <summary>
        /// The <see cref="SelectedDomain" /> property's name.
        /// </summary>
        public const string SelectedDomainPropertyName = "SelectedDomain";

        private string _selectedDomain = string.Empty;
        /// <summary>
        /// Property for selected domain
        /// </summary>
        public string SelectedDomain
        {
            get
            {
                return _selectedDomain;
            }

            set
            {
                Set<string>(SelectedDomainPropertyName, ref _selectedDomain, value);
            }
        }

        /// <summary>
        /// The <see cref="TypeList" /> property's name.
        /// </summary>
        public const string TypeListPropertyName = "TypeList";

        private ObservableCollection<string> _typeList = new ObservableCollection<string>();
        /// <summary>
        /// Property for account types list
        /// </summary>
        public ObservableCollection<string> TypeList
        {
            get
            {
                return _typeList;
            }

            set
            {
                Set<ObservableCollection<string>>(TypeListPropertyName, ref _typeList, value);
            }
        }

        /// <summary>
        /// The <see cref="SelectedType" /> property's name.
        /// </summary>
        public const string SelectedTypePropertyName = "SelectedType";

        private string _selectedType = string.Empty;
        /// <summary>
        /// Property for selected type
        /// </summary>
        public string SelectedType
        {
            get
            {
                return _selectedType;
            }

            set
            {
                Set<string>(SelectedTypePropertyName, ref _selectedType, value);
            }
        }

        public SelectADAccountViewModel()
        {
            TypeList.Add("User");
            TypeList.Add("Computer");
            TypeList.Add("Group");
            // The type defaults to "User", the first entry added above.
            SelectedType = TypeList.FirstOrDefault();
            // The domain lookup runs off the UI thread; LoadDomains moves its collection changes
            // back to that thread.
            Task.Factory.StartNew(() => LoadDomains());
        }

        /// <summary>
        /// The <see cref="MultiResults" /> property's name.
        /// </summary>
        public const string MultiResultsPropertyName = "MultiResults";

        private bool _multiResults = false;
        /// <summary>
        /// Property for multiple results status
        /// </summary>
        public bool MultiResults
        {
            get
            {
                return _multiResults;
            }

            set
            {
                Set<bool>(MultiResultsPropertyName, ref _multiResults, value);
                // ShowSingle is derived from this flag, so its change is raised here for the view
                // to swap layouts.
                RaisePropertyChanged(ShowSinglePropertyName);
            }
        }

        /// <summary>
        /// The <see cref="MultiAccounts" /> property's name.
        /// </summary>
        public const string MultiAccountsPropertyName = "MultiAccounts";

        /// <summary>
        /// Null until a search returns more than one account.
        /// </summary>
        private ObservableCollection<AccountData> _multiAccounts;
        /// <summary>
        /// Property for multiple results list
        /// </summary>
        public ObservableCollection<AccountData> MultiAccounts
        {
            get
            {
                return _multiAccounts;
            }

            set
            {
                Set<ObservableCollection<AccountData>>(MultiAccountsPropertyName, ref _multiAccounts, value);
            }
        }

        /// <summary>
        /// The <see cref="ShowSingle" /> property's name.
        /// </summary>
        public const string ShowSinglePropertyName = "ShowSingle";

        /// <summary>
        /// Property for results layout toggle
        /// </summary>
        public bool ShowSingle
        {
            // The inverse of MultiResults, with no backing field.
            get
            {
                return !MultiResults;
            }
        }

        /// <summary>
        /// The <see cref="SelectedMultiAccount" /> property's name.
        /// </summary>
        public const string SelectedMultiAccountPropertyName = "SelectedMultiAccount";

        /// <summary>
        /// The row chosen from MultiAccounts; while MultiResults is true, OkCommand is enabled by
        /// this.
        /// </summary>
        private AccountData _SelectedMultiAccount;
        /// <summary>
        /// Property for multi target selection
        /// </summary>
        public AccountData SelectedMultiAccount
        {
            get
            {
                return _SelectedMultiAccount;
            }

            set
            {
                Set<AccountData>(SelectedMultiAccountPropertyName, ref _SelectedMultiAccount, value);
            }
        }

        /// <summary>
        /// Select target
        /// </summary>
        private void Select()
        {
            if (MultiResults)
            {
                // A row chosen from the multi-result list is taken as it is, with no further
                // search.
                ADAccountName = SelectedMultiAccount.AccountName;
                // The SID is converted to its string form for AccountSID.
                AccountSID = SelectedMultiAccount.SID.ToString();
                // CloseEvent is raised through the dispatcher, so its handlers run on the UI
                // thread.
                DispatcherHelper.CheckBeginInvokeOnUI(() => { CloseEvent?.Invoke(this, new EventArgs()); });
                return;
            }

            if (!string.IsNullOrEmpty(ADAccountName))
            {
                // The AD search runs on a background task so the dialog stays responsive; the
                // results are applied from that task.
                Task.Factory.StartNew(() => ValidateAccount());
            }
            else
            {
                // Reached when Select runs with no name typed; an error is shown instead of a
                // search.
                MessageEventArgs arg = new MessageEventArgs();
                arg.Message = "Please select the account you want to exclude!";
                arg.Title = "No value";
                ErrorMessageEvent?.Invoke(this, arg);
            }
        }

        /// <summary>
        /// Validate account name
        /// </summary>
        private void ValidateAccount()
        {
            ProcessingMessage = "Please wait...\nSearching for account with name '" + ADAccountName + "' in '" + SelectedDomain + "'...";
            // Processing is set before the try and cleared in finally, so the busy state ends on a
            // match, on no match and on failure alike.
            Processing = true;
            try
            {
                // The domain and type chosen in the dialog scope the search; alternate credentials
                // are sent only when useAltCred is set.
                List<AccountData> foundAccounts = ADUtils.FindADAccounts(SelectedDomain, SelectedType, ADAccountName, useAltCred ? altUsername : string.Empty, useAltCred ? altPass : string.Empty);
                // With no match, an error is shown and the typed name is kept so the user can
                // correct it.
                if (foundAccounts.Count == 0)
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        MessageEventArgs arg = new MessageEventArgs();
                        arg.Message = "No account found!";
                        arg.Title = "Empty results";
                        ErrorMessageEvent?.Invoke(this, arg);
                    });
                }
                else if (foundAccounts.Count == 1)
                {
                    // The typed name is replaced by the account name AD returned, together with
                    // its SID text.
                    ADAccountName = foundAccounts[0].AccountName;
                    AccountSID = foundAccounts[0].SID.ToString();
                    DispatcherHelper.CheckBeginInvokeOnUI(() => { CloseEvent?.Invoke(this, new EventArgs()); });
                }
                else
                {
                    // Set before the list is filled, so OkCommand's condition switches to needing
                    // a selected row.
                    MultiResults = true;
                    // A new collection is built and assigned, so the MultiAccounts setter raises
                    // its change notification.
                    var accounts = new ObservableCollection<AccountData>();
                    foreach(AccountData accData in foundAccounts)
                    {
                        accounts.Add(accData);
                    }
                    MultiAccounts = accounts;
                    // The typed name is cleared; Select sets ADAccountName again from the chosen
                    // row.
                    ADAccountName = string.Empty;
                }
            }
            catch(Exception ex)
            {
                // The error is logged and shown to the user; CloseEvent is not raised.
                ex.Log("Failed to validate account name!");
                MessageEventArgs arg = new MessageEventArgs();
                arg.Message = "Failed to validate account name!\nError: " + ex.Message;
                arg.Title = "Failed";
                ErrorMessageEvent?.Invoke(this, arg);
            }
            finally
            {
                Processing = false;
            }
        }

        /// <summary>
        /// Carries the text and caption of a message raised through ErrorMessageEvent.
        /// </summary>
        public class MessageEventArgs : EventArgs
        {
            /// <summary>
            /// Set the event argument
            /// </summary>
            public string Message { get; set; }
            /// <summary>
            /// Set the event argument
            /// </summary>
            public string Title { get; set; }
        }

        /// <summary>
        /// Credentials for the AD search, used only when useAltCred is true; both default to empty.
        /// </summary>
        public string altUsername { get; set; } = string.Empty;
        public string altPass { get; set; } = string.Empty;
        
        public void LoadDomains()
        {
            // Runs on a background thread started by the constructor. The domain search runs as
            // its own task, which this thread waits for. A fault makes Wait throw an
            // AggregateException, and the catch logs it.
            ProcessingMessage = "Please wait...\nSearching all available AD domains...";
            Processing = true;
            try
            {
                Task<List<string>> searchDomainsTask = Task.Factory.StartNew<List<string>>(() => ADUtils.GetAvailableDomains());
                searchDomainsTask.Wait();
                if (!searchDomainsTask.IsCanceled && !searchDomainsTask.IsFaulted)
                {
                    // The list is cleared and refilled on the UI thread so its change
                    // notifications reach bindings there. SelectedDomain becomes the first domain,
                    // or null when none came back.
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        DomainList.Clear();
                        foreach (string Domain in searchDomainsTask.Result)
                        {
                            DomainList.Add(Domain);
                        }
                        SelectedDomain = DomainList.FirstOrDefault();
                    });
                }
            }
            catch (Exception ex)
            {
                ex.Log("Load domains failed!");
            }
            finally
            {
                // Processing is cleared whether the search succeeded or not.
                Processing = false;
                // Queued on the UI thread after the refill, so the count reflects the loaded
                // domains. An empty list raises both the error message and FailedEvent.
                DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    if(DomainList.Count == 0)
                    {
                        MessageEventArgs arg = new MessageEventArgs();
                        arg.Message = "Could not find any AD domain!";
                        arg.Title = "No AD domain found";
                        ErrorMessageEvent?.Invoke(this, arg);
                        FailedEvent?.Invoke(this, new EventArgs());
                    }
                });
            }
        }
    }
}
