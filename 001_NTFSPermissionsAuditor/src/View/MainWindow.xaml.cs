/*
 * Main ribbon window that reads command-line switches, links itself to the MainViewModel held in
 * DataContext, and settles which product key the session runs with before handing control to the
 * view model. The constructor parses "/log" and "/task" before InitializeComponent, then passes
 * schedule mode and task id to the view model. RibbonWindow_Loaded checks trial status, first
 * start and the stored key, may show ProductKeyWindow, and calls ProcessCmd. ContentRendered reads
 * the FirstStart flag that Loaded leaves behind to decide on the update check. A messenger
 * notification resets the folder tree, and public methods expand or collapse the error log row.
 */
using GalaSoft.MvvmLight.Messaging;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Model;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.View;
using NTFSPermissionsAuditor.ViewModel;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Cleared in RibbonWindow_Loaded only for a trial build or a stored key that was
        /// re-checked; while it stays true, ContentRendered skips the update check.
        /// </summary>
        public bool FirstStart = true;
        public MainWindow()
        {
            // Defaults used when no "/task" switch appears: normal GUI mode with task id -1.
            bool scheduleMode = false;
            int taskId = -1;
            // Tracks the position of arg within args so the value after "/task" can be read at
            // argIndex + 1; it is incremented for every argument, including ones that match no
            // switch.
            int argIndex = 0;
            var args = Environment.GetCommandLineArgs();
            foreach (var arg in args)
            {
                // Switches are compared after ToLower; "/log" must match exactly, while "/task" is
                // a prefix test, so "/TASK" and "/tasks" also turn on schedule mode.
                if (arg.ToLower().Equals("/log"))
                {
                    NTFSPermissionsAuditor.Utils.Logger.LoggerEnabled = true;
                }
                else if (arg.ToLower().StartsWith("/task"))
                {
                    scheduleMode = true;
                    Logger.CmdMode = true;
                    // The task id is the argument right after the task switch, e.g. "/task 7"
                    // gives 7. With nothing or no number after the switch it stays -1.
                    if ((argIndex + 1) < args.Length && int.TryParse(args[(argIndex + 1)], out int id))
                    {
                        taskId = id;
                    }
                }
                argIndex++;
            }

            // Written after the switch loop, so a "/log" argument has already set LoggerEnabled
            // and "/task" has already set CmdMode by this point.
            Logger.WriteInfoLog("Started");

            // DataContext is not assigned in this class, so the casts below rely on it being a
            // MainViewModel once the XAML is loaded; the named controls AltPasswordBox and _ribbon
            // also exist only after this call.
            this.InitializeComponent();
            //Register a messanger for UI operations
            Messenger.Default.Register<GalaSoft.MvvmLight.Messaging.NotificationMessage>(this, x => ProcessMsg(x));

            ((MainViewModel)this.DataContext).MainWindow = this;
            ((MainViewModel)this.DataContext).AltPasswordBox = AltPasswordBox;

            // Schedule mode and task id reach the view model only when "/task" was seen; otherwise
            // it keeps its own values. taskId can still be -1 here if no number followed the
            // switch.
            if (scheduleMode)
            {
                ((MainViewModel)this.DataContext).ScheduleMode = scheduleMode;
                ((MainViewModel)this.DataContext).TaskId = taskId;
                Logger.WriteInfoLog("Automatic Task Mode. Getting ready to start the task with id: " + taskId);
            }


            //hide the back stage button
            this._ribbon.BackStageButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Only the "ResetFolderTree" notification is acted on; any other text is ignored.
        /// </summary>
        private void ProcessMsg(GalaSoft.MvvmLight.Messaging.NotificationMessage msg)
        {
            if (msg.Notification.Equals("ResetFolderTree"))
            {
                ResetFolderTree();
            }
        }

        /// <summary>
        /// Collapses every root folder and all its descendants, then selects the first root and
        /// expands only it, leaving one open top level.
        /// </summary>
        private void ResetFolderTree()
        {
            foreach (var item in this.TreeView.Items)
            {
                this.CollpaseTreeviewItems((Folder)item);
            }
            // With no roots nothing is selected, so Items[0] is read only when at least one item
            // exists.
            if (this.TreeView.Items.Count > 0)
            {
                GalaSoft.MvvmLight.Threading.DispatcherHelper.CheckBeginInvokeOnUI(() =>
                {
                    this.TreeView.ClearSelection();
                    this.TreeView.SelectedTreeItem = this.TreeView.Items[0];
                    ((Model.Folder)this.TreeView.SelectedItem).Expanded = true;
                });
            }
        }

        /// <summary>
        /// Depth-first walk that sets Expanded to false on the given folder and each descendant;
        /// recursion stops at folders whose ChildFolders is empty.
        /// </summary>
        private void CollpaseTreeviewItems(Folder Item)
        {
            Item.Expanded = false;
            foreach (var childItem in Item.ChildFolders)
            {
                childItem.Expanded = false;
                if (childItem.ChildFolders.Count > 0)
                {
                    CollpaseTreeviewItems(childItem);
                }
            }
        }

        /// <summary>
        /// Runs on every tab change but rebuilds the principal view only while PrincipalViewTab is
        /// selected, calling PreparePrincipalView each time with false, 0 and ExportFormats.CSV.
        /// </summary>
        private void mainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.PrincipalViewTab.IsSelected)
            {
                CommonServiceLocator.ServiceLocator.Current.GetInstance<MainViewModel>().PreparePrincipalView(false, 0, ExportFormats.CSV);
            }
        }

        /// <summary>
        /// Checks in order: trial build, first start, stored key. On first start in schedule mode
        /// the app shuts down instead of showing a dialog, and the log entry asks for activation in
        /// GUI mode. Otherwise ProductKeyWindow offers a key or the free version, and a false
        /// result shuts down. A stored key other than the free marker is validated on each later
        /// start, falling back to the free marker when invalid.
        /// </summary>
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Marker values stored in Options.ProductKey in place of a real key; freeVer also lets
            // a stored free choice skip validation below.
            String freeVer = "FREE_VERSION";
            String trialVer = "TRIAL_VERSION";

            if (CommonServiceLocator.ServiceLocator.Current.GetInstance<MainViewModel>().GetIsTrialVersion())
            {
                Logger.WriteInfoLog("Is TRIAL version!");
                Options.ProductKey = trialVer;
                this.FirstStart = false;
                ((MainViewModel)this.DataContext).ProcessCmd();
            }
            else
            {
                // FirstStart is not cleared on this path, so ContentRendered skips the update
                // check for this session.
                if (Options.IsFirstStart)
                {
                    if (((MainViewModel)this.DataContext).ScheduleMode)
                    {
                        Logger.WriteInfoLog("Product not activated. Activate it in GUI mode to perform automatic tasks.");
                        Application.Current.Shutdown();
                        return;
                    }

                    var wnd = new ProductKeyWindow(true);
                    var result = wnd.ShowDialog();
                    if (result.GetValueOrDefault())
                    {
                        if (!wnd.FreeVersion)
                        {
                            // A key entered on first start is validated once; an invalid one is
                            // not stored and the free marker is saved instead.
                            if (CommonServiceLocator.ServiceLocator.Current.GetInstance<MainViewModel>().ValidateKey(wnd.ProductKey))
                            {
                                Options.ProductKey = wnd.ProductKey;

                                System.Windows.Forms.MessageBox.Show("NTFS Permissions Auditor Pro version has been successfully activated!", "Product Activation", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                            }
                            else
                            {
                                System.Windows.Forms.MessageBox.Show("Invalid product key!\nWe will continue with Free version.\nContact support@vendor.example if you have any problems.", "Product Activation", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                                Options.ProductKey = freeVer;
                            }
                        }
                        else
                        {
                            Options.ProductKey = freeVer;
                        }
                    }
                    else
                    {
                        Application.Current.Shutdown();
                    }
                }
                else if (!String.IsNullOrEmpty(Options.ProductKey))
                {
                    if (!Options.ProductKey.Equals(freeVer) && !CommonServiceLocator.ServiceLocator.Current.GetInstance<MainViewModel>().ValidateKey(Options.ProductKey))
                    {
                        // In schedule mode an invalid key stops the app before the modal message
                        // box, which would otherwise wait for a click.
                        if (((MainViewModel)this.DataContext).ScheduleMode)
                        {
                            Logger.WriteInfoLog("Invalid product key! Product not activated. Activate it in GUI mode to perform automatic tasks.");
                            Application.Current.Shutdown();
                            return;
                        }

                        System.Windows.Forms.MessageBox.Show("Invalid product key!\nWe will continue with Free version.\nContact support@vendor.example if you have any problems.", "Product Activation", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error, System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
                        Options.ProductKey = freeVer;
                    }
                    this.FirstStart = false;
                }
                ((MainViewModel)this.DataContext).ProcessCmd();
            }
        }

        /// <summary>
        /// YesNo buttons when isQuestion is true, otherwise OK; isError picks the error icon over
        /// the information icon. Callers compare the returned DialogResult, for example with
        /// DialogResult.Yes.
        /// </summary>
        public System.Windows.Forms.DialogResult ShowMessageBox(string text, string heading, bool isError, bool isQuestion = false)
        {
            return System.Windows.Forms.MessageBox.Show(text, heading,
                isQuestion ? System.Windows.Forms.MessageBoxButtons.YesNo : System.Windows.Forms.MessageBoxButtons.OK,
                isError ? System.Windows.Forms.MessageBoxIcon.Error : System.Windows.Forms.MessageBoxIcon.Information
                , System.Windows.Forms.MessageBoxDefaultButton.Button1, System.Windows.Forms.MessageBoxOptions.DefaultDesktopOnly);
        }

        /// <summary>
        /// WPF raises ContentRendered after Loaded, so FirstStart already reflects the key decision
        /// made there.
        /// </summary>
        private void RibbonWindow_ContentRendered(object sender, EventArgs e)
        {
            if (!this.FirstStart)
            {
                ((MainViewModel)this.DataContext).ShowUpdatesIfAvailable();
            }
        }

        /// <summary>
        /// Collapsed state keeps a 30-unit row and hides the splitter so the row cannot be dragged.
        /// </summary>
        private void ErrorLogExpander_Collapsed(object sender, RoutedEventArgs e)
        {
            ErrorExpanderRow.Height = new System.Windows.GridLength(30);
            ErrorLogSplitter.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void ErrorLogExpander_Expanded(object sender, RoutedEventArgs e)
        {
            ErrorExpanderRow.Height = new System.Windows.GridLength(200);
            ErrorLogSplitter.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Height is set after IsExpanded so that, if the Collapsed handler runs on this change and
        /// sets 30, the row still ends at 0 and the area disappears.
        /// </summary>
        public void CollapseErrorLogSplitter()
        {
            this.ErrorLogExpander.IsExpanded = false;
            ErrorExpanderRow.Height = new System.Windows.GridLength(0);

        }

        /// <summary>
        /// Restores only a row hidden by CollapseErrorLogSplitter to the 30-unit collapsed height;
        /// the expander stays collapsed, and a row at 30 or 200 is left unchanged.
        /// </summary>
        public void ExpandErrorLogSplitter()
        {
            if (ErrorExpanderRow.Height.Value == 0)
            {
                ErrorExpanderRow.Height = new System.Windows.GridLength(30);
            }
        }
    }
}
