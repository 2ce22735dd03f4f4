/*
 * Backs the directory selection window, which offers three sources chosen by Mode: a single
 * folder, an import text file, or network shares. Shares are found either on named computers or on
 * every computer of named domains. The browse commands fill the paths from standard dialogs, while
 * Save and Cancel only raise events the window uses to close. Share discovery runs on a
 * BackgroundWorker that reads ShareComputers, ShareDomain and DomainShares and collects shares
 * through SharesHelper. The finished list is added to SharesList, and SearchingShares marks the
 * busy state in between.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Threading;
using GalaSoft.MvvmLight.Views;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.View;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace NTFSPermissionsAuditor.ViewModel
{
    public class DirectoryViewModel : ViewModelBase
    {
        private string folderPath;
        private string importPath;
        private bool computerShares;
        private bool domainShares;
        private bool searchingShares;
        /// <summary>
        /// Mode 1 is single folder, 2 is import file and 3 is shares; the three flags below mirror
        /// it and start in single mode.
        /// </summary>
        private int _mode = 1;
        private bool _singleMode = true;
        private bool _importMode;
        private bool _shareMode;

        public event EventHandler Save;
        public event EventHandler Cancel;

        public ICommand SaveCommand { get; set; }
        public ICommand CancelCommand { get; set; }
        public ICommand BrowseFolderCommand { get; set; }
        public ICommand BrowseFileCommand { get; set; }
        public ICommand FindSharesCommand { get; set; }

        public DirectoryViewModel()
        {
            folderPath = string.Empty;
            importPath = string.Empty;
            // Setting this through the property also clears DomainShares, so share searching
            // starts in computer mode.
            ComputerShares = true;
            searchingShares = false;
            try
            {
                // The local machine name is the default computer list for share searches.
                ShareComputers = System.Environment.MachineName;
            }
            catch (Exception e)
            {
                throw ExceptionHelperLog.Log(e, "Could not get current machine name.");
            }
            try
            {
                // The domain lookup runs off the UI thread and its result is set on the
                // dispatcher. GetDomain catches its own errors, so a failed lookup gives an empty
                // ShareDomain rather than an exception from t.Result.
                Task.Factory.StartNew(() => GetDomain()).ContinueWith(t =>
                {
                    DispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        ShareDomain = t.Result;
                    });
                });
            }
            catch (Exception e)
            {
                 ExceptionHelperLog.Log(e, "Could not get current domain.");
            }
            SharesList = new ObservableRangeCollection<ShareItem>();
            SaveCommand = new RelayCommand(() =>
            {
                // Raised without a null check, so the window must subscribe before this command
                // runs, as DirectoryWindow does in its constructor.
                Save(this, new EventArgs());
            });
            CancelCommand = new RelayCommand(() =>
            {
                Cancel(this, new EventArgs());
            });
            BrowseFolderCommand = new RelayCommand(() => BrowseFolders(this));
            BrowseFileCommand = new RelayCommand(() => BrowseFile(this));
            FindSharesCommand = new RelayCommand(() => FindShares());
        }

        /// <summary>
        /// Returns the current Active Directory domain name; when the lookup throws, for example on
        /// a machine outside a domain, it logs the error and returns an empty string.
        /// </summary>
        private string GetDomain()
        {
            try
            {
                return Domain.GetCurrentDomain().Name;
            }
            catch (Exception e)
            {
                ExceptionHelperLog.Log(e, "Could not get current domain.");
                return string.Empty;
            }
        }

        public string FolderPath
        {
            get
            {
                return folderPath;
            }
            set
            {
                Set(() => FolderPath, ref folderPath, value);
            }
        }

        public string ImportPath
        {
            get
            {
                return importPath;
            }
            set
            {
                Set(() => ImportPath, ref importPath, value);
            }
        }


        /// <summary>
        /// Holds computer names separated by commas, semicolons or pipes; as a plain auto-property
        /// it raises no change notification.
        /// </summary>
        public string ShareComputers { get; set; }

        private string shareDomain;
        /// <summary>
        /// Holds domain names in the same separated form; the constructor fills it asynchronously.
        /// </summary>
        public string ShareDomain
        {
            get
            {
                return shareDomain;
            }
            set
            {
                Set(() => ShareDomain, ref shareDomain, value);
            }
        }

        public ObservableRangeCollection<ShareItem> SharesList { get; set; }

        public bool SearchingShares
        {
            get
            {
                return searchingShares;
            }
            set
            {
                Set(() => SearchingShares, ref searchingShares, value);
            }
        }

        /// <summary>
        /// ComputerShares and DomainShares act as a radio pair: setting either to true clears the
        /// other, while setting one to false leaves the other unchanged.
        /// </summary>
        public bool ComputerShares
        {
            get
            {
                return computerShares;
            }
            set
            {
                Set(() => ComputerShares, ref computerShares, value);
                if (computerShares)
                {
                    DomainShares = false;
                }
            }
        }

        public bool DomainShares
        {
            get
            {
                return domainShares;
            }
            set
            {
                Set(() => DomainShares, ref domainShares, value);
                if (domainShares)
                {
                    ComputerShares = false;
                }
            }
        }

        /// <summary>
        /// Returns to single-folder mode with empty paths and no found shares; the share search
        /// settings are kept.
        /// </summary>
        public void Reset()
        {
            FolderPath = string.Empty;
            ImportPath = string.Empty;
            Mode = 1;
            SharesList.Clear();
        }


        #region bindable filter mode radio boxes

        public const string ModePropertyName = "Mode";
        /// <summary>
        /// Values 1 to 3 select single, import or share mode and update all three flags, so Mode =
        /// 2 gives SingleMode false, ImportMode true and ShareMode false. Zero or negative values
        /// are stored but leave the flags as they were.
        /// </summary>
        public int Mode
        {
            get
            {
                return _mode;
            }
            set
            {
                Set(ModePropertyName, ref _mode, value);
                if (_mode > 0)
                {
                    //need to update bound values according to mode value
                    SingleMode = (_mode == 1);
                    ImportMode = (_mode == 2);
                    ShareMode = (_mode == 3);
                }
            }
        }

        public const string SingleModePropertyName = "SingleMode";
        public bool SingleMode
        {
            get
            {
                return _singleMode;
            }
            set
            {
                Set(SingleModePropertyName, ref _singleMode, value);
            }
        }

        public const string ImportModePropertyName = "ImportMode";
        public bool ImportMode
        {
            get
            {
                return _importMode;
            }
            set
            {
                Set(ImportModePropertyName, ref _importMode, value);
            }
        }

        public const string ShareModePropertyName = "ShareMode";
        public bool ShareMode
        {
            get
            {
                return _shareMode;
            }
            set
            {
                Set(ShareModePropertyName, ref _shareMode, value);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// The parameter is unused; FolderPath changes only when the dialog returns OK.
        /// </summary>
        public void BrowseFolders(object parameter)
        {
            using (System.Windows.Forms.FolderBrowserDialog fld = new System.Windows.Forms.FolderBrowserDialog())
            {
                fld.Description = "Select target directory";
                if (fld.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    FolderPath = fld.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Limits the picker to .txt files; ImportPath changes only when the dialog returns OK.
        /// </summary>
        public void BrowseFile(object parameter)
        {
            using (System.Windows.Forms.OpenFileDialog fld = new System.Windows.Forms.OpenFileDialog())
            {
                fld.Filter = "Text files (*.txt)|*.txt";
                if (fld.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    ImportPath = fld.FileName;
                }
            }
        }

        /// <summary>
        /// Validates only the active source, clears earlier results and starts the search in the
        /// background; SearchingShares stays true until FindSharesDone runs.
        /// </summary>
        public void FindShares()
        {
            if (DomainShares && string.IsNullOrEmpty(ShareDomain))
            {
                System.Windows.Forms.MessageBox.Show("Cannot find shares because the domain name is empty.", "Validation error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            if (ComputerShares && string.IsNullOrEmpty(ShareComputers))
            {
                System.Windows.Forms.MessageBox.Show("Cannot find shares because the computer name is empty.", "Validation error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
            SharesList.Clear();
            BackgroundWorker bg = new BackgroundWorker();
            bg.DoWork += FindSharesWork;
            bg.RunWorkerCompleted += FindSharesDone;
            SearchingShares = true;
            bg.RunWorkerAsync();
        }

        public void FindSharesWork(object sender, DoWorkEventArgs e)
        {
            List<ShareItem> taskResult = new List<ShareItem>();
            // Splits on ',', ';' or '|' and drops empty entries, so "srv1; srv2,,srv3" gives
            // "srv1", " srv2" and "srv3"; each name is trimmed when it is queried.
            List<string> computers = ShareComputers.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (DomainShares)
            {
                // In domain mode the computer list is replaced by the computers found in each
                // domain; a domain whose lookup fails is logged and skipped.
                computers.Clear();
                var domains = ShareDomain.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < domains.Length; i++)
                {
                    try
                    {
                        List<string> domainComputers = SharesHelper.GetDomainComputers(domains[i]);
                        computers.AddRange(domainComputers);
                    }
                    catch (Exception excception)
                    {
                        ExceptionHelperLog.Log(excception, "GetDomainComputers failed for " + domains[i]);
                    }
                }

            }
            // Duplicate names are removed before querying. A computer whose share lookup fails is
            // logged and skipped, so one unreachable host does not end the search.
            foreach (var item in computers.Distinct())
            {
                try
                {
                    List<ShareItem> computerShares = SharesHelper.GetComputerShares(item.Trim());
                    taskResult.AddRange(computerShares);
                }
                catch (Exception excception)
                {
                    ExceptionHelperLog.Log(excception, "GetComputerShares failed for " + item.Trim());
                }
            }
            // The collected list reaches FindSharesDone through the worker's Result.
            e.Result = taskResult;
        }

        /// <summary>
        /// Clears the busy flag first, so the UI leaves the searching state even on error. It then
        /// reports an unexpected worker error or adds all found shares to SharesList.
        /// </summary>
        public void FindSharesDone(object sender, RunWorkerCompletedEventArgs e)
        {
            SearchingShares = false;
            if (e.Error != null)
            {
                ExceptionHelperLog.Log(e.Error, "Get shares done error.");
                System.Windows.Forms.MessageBox.Show("Unexpected error while searching shares: " + e.Error.Message, "Unexpected error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }
            if (e.Result != null)
            {
                List<ShareItem> result = (List<ShareItem>)e.Result;
                if (result != null)
                {
                    SharesList.AddRange(result, false);
                }
            }
        }

        #endregion
    }
}
