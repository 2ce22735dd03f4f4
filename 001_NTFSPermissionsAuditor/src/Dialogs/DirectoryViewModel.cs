/*
 * Backs a dialog where the user picks what to scan in one of three modes: a single folder, a text
 * file to import, or network shares found on listed computers or across domains. Setting Mode
 * updates three exclusive mode flags and shows a security notice in share mode. FindShares checks
 * the inputs and asks for confirmation when many computers or a whole domain are involved, then
 * starts a BackgroundWorker. FindSharesWork gathers shares off the UI thread, FindSharesProgress
 * relays its status text, and FindSharesDone fills SharesList. The constructor looks up the domain
 * name asynchronously, so ShareDomain can still be unset when the dialog first appears.
 */
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;

namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class DirectoryViewModel : DialogViewModelBase
    {
        private string folderPath;
        private string importPath;
        private bool computerShares;
        private bool domainShares;
        private bool searchingShares;
        /// <summary>
        /// Above this many listed computers, FindShares asks the user to confirm before scanning.
        /// </summary>
        private const int MAX_COMPUTERS_WITHOUT_WARNING = 5;
        /// <summary>
        /// Hard cap on listed computers, on each domain's result and on the combined list in
        /// FindSharesWork.
        /// </summary>
        private const int ABSOLUTE_MAX_COMPUTERS = 25;
        /// <summary>
        /// Pause between consecutive computer scans, so 25 computers add 24 × 200 ms = 4.8 s of
        /// waiting.
        /// </summary>
        private const int SCAN_DELAY_MS = 200;

        public const string ModePropertyName = "Mode";

        public string FolderPath
        {
            get { return folderPath; }
            set { SetProperty(ref folderPath, value); }
        }

        public string ImportPath
        {
            get { return importPath; }
            set { SetProperty(ref importPath, value); }
        }

        /// <summary>
        /// Plain auto-property with no change notification; the constructor fills it with the local
        /// machine name. FindShares and FindSharesWork split it on ',', ';' or '|'.
        /// </summary>
        public string ShareComputers { get; set; }

        private string shareDomain;
        public string ShareDomain
        {
            get { return shareDomain; }
            set { SetProperty(ref shareDomain, value); }
        }

        public ObservableRangeCollection<ShareItem> SharesList { get; set; }

        public bool SearchingShares
        {
            get { return searchingShares; }
            set { SetProperty(ref searchingShares, value); }
        }

        /// <summary>
        /// ComputerShares and DomainShares exclude each other: setting either to true clears the
        /// other. Setting one to false leaves the other unchanged, so both can be false at once.
        /// </summary>
        public bool ComputerShares
        {
            get { return computerShares; }
            set 
            { 
                SetProperty(ref computerShares, value);
                if (computerShares)
                {
                    DomainShares = false;
                }
            }
        }

        public bool DomainShares
        {
            get { return domainShares; }
            set 
            { 
                SetProperty(ref domainShares, value);
                if (domainShares)
                {
                    ComputerShares = false;
                }
            }
        }

        /// <summary>
        /// The CommunityToolkit generator turns each [ObservableProperty] field into a notifying
        /// public property, such as ScanStatusMessage; this is why the class is partial.
        /// </summary>
        [ObservableProperty]
        private string scanStatusMessage = string.Empty;

        [ObservableProperty]
        private bool hasSecurityWarning = false;

        [ObservableProperty]
        private string securityWarningMessage = string.Empty;

        /// <summary>
        /// The numeric values matter because Mode is stored and compared as an int, not as the
        /// enum.
        /// </summary>
        public enum ModeType { Single = 1, Import = 2, Share = 3 }

        private int _mode = (int)ModeType.Single;
        
        /// <summary>
        /// Values of zero or below are stored but leave the three mode flags and the warning
        /// unchanged. For example, setting Mode to 3 gives SingleMode false, ImportMode false,
        /// ShareMode true and turns on HasSecurityWarning.
        /// </summary>
        public int Mode
        {
            get { return _mode; }
            set
            {
                SetProperty(ref _mode, value, ModePropertyName);
                if (_mode > 0)
                {
                    SingleMode = _mode == (int)ModeType.Single;
                    ImportMode = _mode == (int)ModeType.Import;
                    ShareMode = _mode == (int)ModeType.Share;
                    
                    // Show security warning for Share mode
                    if (ShareMode)
                    {
                        HasSecurityWarning = true;
                        SecurityWarningMessage = "SECURITY NOTICE: Scanning network shares may trigger security alerts or monitoring systems. Please ensure this action is approved by your security team.";
                    }
                    else
                    {
                        HasSecurityWarning = false;
                    }
                }
            }
        }

        [ObservableProperty]
        private bool singleMode = true;

        [ObservableProperty]
        private bool importMode;

        [ObservableProperty]
        private bool shareMode;

        public ICommand BrowseFolderCommand { get; set; }

        public ICommand BrowseFileCommand { get; set; }
        
        public ICommand FindSharesCommand { get; set; }

        /// <summary>
        /// Sets ComputerShares through its property so DomainShares starts false. Wires each
        /// command to its method.
        /// </summary>
        public DirectoryViewModel(ILogger<DialogViewModelBase> logger) : base(logger)
        {
            folderPath = "";
            importPath = "";
            ComputerShares = true;
            searchingShares = false;
            
            try
            {
                // Defaults the computer list to this machine, so a share search works without any
                // typing.
                ShareComputers = Environment.MachineName;
            }
            catch (Exception exc)
            {
                _log.LogError(exc, "Could not get current machine name.");
                throw;
            }

            try
            {
                // The domain lookup runs on a task so a slow directory query does not hold up
                // dialog construction. ShareDomain is set only when the task finishes, and
                // GetDomain never throws.
                Task.Factory.StartNew(() => { return GetDomain(); }).ContinueWith(t => { ShareDomain = t.Result; });
            }
            catch (Exception exc)
            {
                _log.LogError(exc, "Could not get current domain.");
                throw;
            }

            SharesList = new ObservableRangeCollection<ShareItem>();

            this.BrowseFolderCommand = new RelayCommand(() => this.BrowseFolders(this));
            this.BrowseFileCommand = new RelayCommand(() => this.BrowseFile(this));
            this.FindSharesCommand = new RelayCommand(() => this.FindShares());
        }

        /// <summary>
        /// Returns the current domain's name, or an empty string if Domain.GetCurrentDomain fails,
        /// for example on a machine outside a domain. FindShares then rejects a domain scan until
        /// the user enters a domain.
        /// </summary>
        private string GetDomain()
        {
            try
            {
                return Domain.GetCurrentDomain().Name;
            }
            catch (Exception exc)
            {
                _log.LogError(exc, "Could not get current domain.");
                return string.Empty;
            }
        }

        /// <summary>
        /// Clears the paths, the share results and the status text and turns SingleMode back on.
        /// Mode and the share settings are left as they are.
        /// </summary>
        public void Reset()
        {
            FolderPath = "";
            ImportPath = "";
            SingleMode = true;
            SharesList.Clear();
            ScanStatusMessage = string.Empty;
        }

        /// <summary>
        /// Opens the folder picker at the current FolderPath when one is set. FolderPath changes
        /// only if the user confirms.
        /// </summary>
        public void BrowseFolders(object parameter)
        {
            var dialog = new VistaFolderBrowserDialog();

            if (!string.IsNullOrEmpty(FolderPath))
            {
                dialog.SelectedPath = FolderPath;
            }

            dialog.Description = "Select target directory";
            dialog.UseDescriptionForTitle = true;

            if (dialog.ShowDialog().Value)
            {
                FolderPath = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Restricts the picker to .txt files. ImportPath changes only if the user confirms.
        /// </summary>
        public void BrowseFile(object parameter)
        {
            var dialog = new VistaOpenFileDialog();
            dialog.Filter = "Text files (*.txt)|*.txt";

            if (dialog.ShowDialog().Value)
            {
                ImportPath = dialog.FileName;
            }
        }

        /// <summary>
        /// Runs on the UI thread and returns early, with no scan started, when a check fails or the
        /// user declines a prompt. Once it gets past these, it clears earlier results before
        /// starting the worker.
        /// </summary>
        public void FindShares()
        {
            // Validation: Cannot find shares because the domain name is empty.  
            if (DomainShares && string.IsNullOrEmpty(ShareDomain))
            {
                _log.LogDebug("Cannot find shares because the domain name is empty.");
                MessageBox.Show("Cannot find shares because the domain name is empty.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Validation: Cannot find shares because the computers name is empty.  
            if (ComputerShares && string.IsNullOrEmpty(ShareComputers))
            {
                _log.LogDebug("Cannot find shares because the computer name is empty.");
                MessageBox.Show("Cannot find shares because the computer name is empty.", "Validation error", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Parse computer names to validate count
            var computerList = ShareComputers.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            int computerCount = computerList.Count;

            // Security and performance warnings
            if (DomainShares)
            {
                // Domain-wide scanning requires security validation
                var securityResult = MessageBox.Show(
                    "WARNING: Domain-wide computer scanning can trigger security alerts and may be against security policy.\n\n" +
                    "This operation will attempt to discover all computers in the domain, which can generate significant network traffic " +
                    "and may be flagged as suspicious activity by security systems.\n\n" +
                    "Have you received approval from your security team for this operation?",
                    "Security Warning",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                
                if (securityResult != MessageBoxResult.Yes)
                {
                    _log.LogInformation("Domain share scanning cancelled by user due to security warning");
                    return;
                }

                // Skip count limit for domain scans since we'll handle it in the scan logic
                computerCount = -1; // Indicates domain scan mode
            }
            else if (computerCount > MAX_COMPUTERS_WITHOUT_WARNING)
            {
                if (computerCount > ABSOLUTE_MAX_COMPUTERS)
                {
                    MessageBox.Show(
                        $"You've entered {computerCount} computers to scan, which exceeds our maximum limit of {ABSOLUTE_MAX_COMPUTERS}.\n\n" +
                        "Please reduce the number of computers or use multiple smaller scans.",
                        "Too Many Computers",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
                
                var result = MessageBox.Show(
                    $"You're about to scan {computerCount} computers for network shares.\n\n" +
                    "Scanning multiple computers simultaneously may:\n" +
                    "• Trigger security monitoring systems\n" +
                    "• Generate significant network traffic\n" +
                    "• Require administrative permissions\n\n" +
                    "Do you want to continue?",
                    "Multiple Computer Scan",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);
                    
                if (result != MessageBoxResult.Yes)
                {
                    _log.LogInformation("Multiple computer share scanning cancelled by user");
                    return;
                }
            }

            SharesList.Clear();
            ScanStatusMessage = "Beginning scan...";
            
            var bw = new BackgroundWorker()
            {
                WorkerReportsProgress = true
            };
            bw.DoWork += FindSharesWork;
            bw.ProgressChanged += FindSharesProgress;
            bw.RunWorkerCompleted += FindSharesDone;

            // Set before RunWorkerAsync so the UI shows the search as running. FindSharesDone
            // clears it in every outcome.
            SearchingShares = true;
            bw.RunWorkerAsync();
        }


        /// <summary>
        /// Called through BackgroundWorker's progress event, which is raised on the thread that
        /// started the worker (the UI thread here). The percentage is ignored and only the text
        /// reaches ScanStatusMessage.
        /// </summary>
        public void FindSharesProgress(object sender, ProgressChangedEventArgs e)
        {
            if (e.UserState != null)
            {
                ScanStatusMessage = e.UserState.ToString();
            }
        }
        /// <summary>
        /// Runs on a worker thread and reads the current values of ShareComputers, ShareDomain and
        /// DomainShares. A failing domain or computer is logged and reported, then skipped, so one
        /// bad host does not stop the scan. Exceptions thrown outside those try blocks reach
        /// FindSharesDone as e.Error.
        /// </summary>
        public void FindSharesWork(object sender, DoWorkEventArgs e)
        {
            _log.LogDebug("FindSharesWork");
            var bw = sender as BackgroundWorker;
            var results = new List<ShareItem>();

            var computerList = ShareComputers.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();

            // Process based on mode
            if (DomainShares)
            {
                // In domain mode the typed computer names are discarded, and the computers come
                // only from the listed domains.
                computerList.Clear();
                string[] domains = ShareDomain.Split(new char[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries);

                bw?.ReportProgress(0, "Finding computers in domain...");
                for (int domainIndex = 0; domainIndex < domains.Length; domainIndex++)
                {
                    try
                    {
                        bw?.ReportProgress(0, $"Querying domain: {domains[domainIndex]}");
                        // Each domain's result is also cut to 25 below, for the case where more
                        // come back than the limit passed here.
                        var domainComputers = SharesHelper.GetDomainComputers(domains[domainIndex], ABSOLUTE_MAX_COMPUTERS);
                        
                        if (domainComputers.Count > ABSOLUTE_MAX_COMPUTERS)
                        {
                            bw?.ReportProgress(0, $"Found {domainComputers.Count} computers - limiting scan to first {ABSOLUTE_MAX_COMPUTERS}");
                            _log.LogWarning($"Domain computer scan limited from {domainComputers.Count} to {ABSOLUTE_MAX_COMPUTERS} computers");
                            domainComputers = domainComputers.Take(ABSOLUTE_MAX_COMPUTERS).ToList();
                        }
                        else
                        {
                            bw?.ReportProgress(0, $"Found {domainComputers.Count} computers in {domains[domainIndex]}");
                        }
                        
                        computerList.AddRange(domainComputers);
                    }
                    catch (Exception exc)
                    {
                        _log.LogError(exc, $"GetDomainComputers failed for {domains[domainIndex]}");
                        bw?.ReportProgress(0, $"Error querying domain {domains[domainIndex]}: {exc.Message}");
                    }
                }
            }

            // Duplicates are removed with default string equality before trimming, so names that
            // differ only in case or surrounding spaces both stay.
            computerList = computerList.Distinct().ToList();

            // Apply final security limit
            if (computerList.Count > ABSOLUTE_MAX_COMPUTERS)
            {
                computerList = computerList.Take(ABSOLUTE_MAX_COMPUTERS).ToList();
                bw?.ReportProgress(0, $"Limiting scan to {ABSOLUTE_MAX_COMPUTERS} computers for security reasons");
            }

            // Scan computers for shares with rate limiting
            int totalComputers = computerList.Count;
            int currentComputer = 0;
            
            foreach (string computer in computerList)
            {
                currentComputer++;
                try
                {
                    // The delay goes before every computer except the first, so a single host is
                    // scanned with no wait.
                    if (currentComputer > 1)
                    {
                        Thread.Sleep(SCAN_DELAY_MS); // Rate limiting delay
                    }
                    
                    // Percentage is the position in the list, for example computer 3 of 12 reports
                    // 25. The loop never runs when the list is empty, so this never divides by
                    // zero.
                    bw?.ReportProgress((int)((currentComputer * 100.0) / totalComputers), $"Scanning {computer} ({currentComputer}/{totalComputers})...");
                    // Names are trimmed only here, so " pc2" from "pc1, pc2" is scanned as "pc2".
                    var shares = SharesHelper.GetComputerShares(computer.Trim());
                    
                    if (shares.Count > 0)
                    {
                        bw?.ReportProgress(0, $"Found {shares.Count} shares on {computer}");
                        results.AddRange(shares);
                    }
                    else
                    {
                        bw?.ReportProgress(0, $"No shares found on {computer}");
                    }
                }
                catch (Exception exc)
                {
                    _log.LogError(exc, $"GetComputerShares failed for {computer.Trim()}");
                    bw?.ReportProgress(0, $"Error scanning {computer}: {exc.Message}");
                }
            }
            // Only the shares collected here are handed back; per-host errors appear only in the
            // log and in the progress messages.
            e.Result = results;
        }

        /// <summary>
        /// Runs on the UI thread once the worker ends. A worker exception is shown in a message box
        /// and in the status text, and SharesList is left empty. Otherwise the collected shares are
        /// added in one call and counted in the status.
        /// </summary>
        public void FindSharesDone(object sender, RunWorkerCompletedEventArgs e)
        {
            _log.LogDebug("FindSharesDone");
            SearchingShares = false;

            if (e.Error != null)
            {
                _log.LogError(e.Error, "Get shares done error.");
                MessageBox.Show("Unexpected error while searching shares: " + e.Error.Message, "Unexpected error", MessageBoxButton.OK, MessageBoxImage.Error);
                ScanStatusMessage = "Scan failed: " + e.Error.Message;
            }
            else
            {
                if (e.Result != null)
                {
                    List<ShareItem> results = e.Result as List<ShareItem>;
                    if (results != null)
                    {
                        SharesList.AddRange(results, false);
                        ScanStatusMessage = $"Scan complete. Found {results.Count} shares.";
                    }
                    else
                    {
                        ScanStatusMessage = "Scan complete. No shares found.";
                    }
                }
            }
        }
    }
}
