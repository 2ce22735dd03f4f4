/*
 * Asks for a principal to exclude, either typed into AccountNameTextBox or chosen through
 * SelectADAccountDialog, which also yields the account SID. Optional alternate credentials set on
 * this window are passed on to that dialog. OkCommand closes with DialogResult true only when an
 * account name is present.
 */
using Syncfusion.Windows.Shared;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for ExcludePrincipalWindow.xaml
    /// </summary>
    public partial class ExcludePrincipalWindow : Window
    {
        public ICommand OkCommand { get; set; }
        public ICommand BrowseCommand { get; set; }

        public bool useAltCred { get; set; }

        public string AccountName
        {
            get { return this.AccountNameTextBox.Text; }
            set { this.AccountNameTextBox.Text = value; }
        }

        public string altUsername { get; set; } = string.Empty;
        public string altPass { get; set; } = string.Empty;

        /// <summary>
        /// Stays empty when the name is typed by hand, since only a confirmed browse sets it; a
        /// later manual edit of the name does not clear it.
        /// </summary>
        public string AccountSIDValue { get; set; } = string.Empty;

        public ExcludePrincipalWindow()
        {
            this.InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;

            this.BrowseCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => { BrowseAccounts(); });
            this.OkCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() =>
                {
                    if (!string.IsNullOrEmpty(this.AccountName))
                    {
                        this.DialogResult = true;
                        this.Close();
                    }
                    else
                    {
                        MessageBox.Show("Please enter the name of the account you want to exclude!",
                            "No value", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                });
        }

        void BrowseAccounts()
        {
            var adDialog = new SelectADAccountDialog();
            // The AD dialog is owned by this window's owner, not by this window itself.
            adDialog.Owner = this.Owner;

            // Credentials are copied only when useAltCred is true; otherwise the AD dialog keeps
            // its own values.
            if (useAltCred)
            {
                adDialog.ViewModel.useAltCred = this.useAltCred;
                adDialog.ViewModel.altUsername = this.altUsername;
                adDialog.ViewModel.altPass = this.altPass;
            }

            // A null or false result from ShowDialog leaves both the name and the SID untouched.
            if (adDialog.ShowDialog().GetValueOrDefault())
            {
                this.AccountName = adDialog.ViewModel.ADAccountName;
                this.AccountSIDValue = adDialog.ViewModel.AccountSID;
            }
        }
    }
}
