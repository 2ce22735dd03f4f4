/*
 * View model for choosing an account to exclude. The user either types a name or uses Browse to
 * open SelectADAccountDialog, which returns both a name and a SID. Alternate-credential values
 * held here are passed on to that dialog. SaveData accepts any non-empty name, with or without a
 * SID.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Diagnostics.CodeAnalysis;
using System.Windows;

namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class ExcludePrincipalViewModel : DialogViewModelBase
    {
        [ObservableProperty]
        [NotNull]
        public partial string? AccountName { get; set; }
        public bool useAltCred { get; set; }
        public string altUsername { get; set; } = string.Empty;
        public string altPass { get; set; } = string.Empty;

        public string AccountSIDValue { get; set; } = string.Empty;

        // a name typed by hand has no SID: only Browse sets one, right after the name
        partial void OnAccountNameChanged(string? value) => AccountSIDValue = string.Empty;

        public ExcludePrincipalViewModel(ILogger<DialogViewModelBase> logger) : base(logger)
        {
        }

        public override bool SaveData(object owner)
        {
            if (!string.IsNullOrEmpty(AccountName))
            {
                return true;
            }
            else
            {
                MessageBox.Show("Please enter the name of the account you want to exclude!", "No value", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        [RelayCommand]
        void Browse()
        {
            SelectADAccountDialog selectADAccountDialog = new SelectADAccountDialog();
            // The credential values are copied only when useAltCred is true; otherwise the browse
            // dialog's view model keeps its own settings.
            if(useAltCred)
            {
                selectADAccountDialog.ViewModel.useAltCred = useAltCred;
                selectADAccountDialog.ViewModel.altUsername = altUsername;
                selectADAccountDialog.ViewModel.altPass = altPass;
            }

            // ShowDialog returns a nullable bool, so only an explicit true counts as a confirmed
            // choice.
            if (selectADAccountDialog.ShowDialog() == true)
            {
                AccountName = selectADAccountDialog.ViewModel.ADAccountName;
                // This line must come after the AccountName assignment. That assignment runs the
                // change hook, which clears the SID, so reversing the two lines would leave the
                // SID empty.
                AccountSIDValue = selectADAccountDialog.ViewModel.AccountSID;
            }
        }
    }
}
