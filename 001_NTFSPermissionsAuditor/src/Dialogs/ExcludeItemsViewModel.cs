/*
 * View model for a dialog that collects one exclusion rule: the chosen ExcludeType turns on at
 * most one of four mode flags, and each mode keeps its own text field, so switching modes keeps
 * what was typed in the others. ExcludeValue and LimitValue read and write whichever field belongs
 * to the active mode, so the Browse command and callers can use one property in every mode.
 * SaveData accepts the dialog only when the active mode's text is non-empty.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System.Windows;
using NTFSPermissionsAuditor.Models;
using System.Diagnostics.CodeAnalysis;

namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class ExcludeItemsViewModel : DialogViewModelBase
    {
        /// <summary>
        /// The four mode flags are only set together in OnExcludeTypeChanged, so all of them stay
        /// false until ExcludeType is first changed.
        /// </summary>
        [ObservableProperty]
        public partial bool IsPathMode { get; set; }
        [ObservableProperty]
        public partial bool IsNameMode { get; set; }
        [ObservableProperty]
        public partial bool IsPathLimitMode { get; set; }
        [ObservableProperty]
        public partial bool IsAccountContainMode { get; set; }
        [ObservableProperty]
        public partial ExcludeItem.ExcludeType ExcludeType { get; set; }
        [ObservableProperty]
        [NotNull]
        public partial string? PathValue { get; set; }
        [ObservableProperty]
        [NotNull]
        public partial string? NameValue { get; set; }
        [ObservableProperty]
        [NotNull]
        public partial string? AccountContainValue { get; set; }
        [ObservableProperty]
        [NotNull]
        public partial string? LimitPathValue { get; set; }
        [ObservableProperty]
        public partial int LimitValueUpDown { get; set; }

        /// <summary>
        /// The getter checks the flags in the order path, name, limit, account and returns empty
        /// text when none is set. The setter writes to every field whose flag is set. Neither
        /// accessor raises a change notification of its own; only the underlying field's property
        /// does.
        /// </summary>
        public string ExcludeValue
        {
            get
            {
                if(IsPathMode)
                {
                    return PathValue;
                }
                else if (IsNameMode)
                {
                    return NameValue;
                }
                else if (IsPathLimitMode)
                {
                    return LimitPathValue;
                }
                else if (IsAccountContainMode)
                {
                    return AccountContainValue;
                }
                return string.Empty;
            }
            set
            {
                if (IsPathMode)
                {
                    PathValue = value;
                }
                if (IsNameMode)
                {
                    NameValue = value;
                }
                if (IsPathLimitMode)
                {
                    LimitPathValue = value;
                }
                if (IsAccountContainMode)
                {
                    AccountContainValue = value;
                }
            }
        }

        /// <summary>
        /// The limit only counts in limit mode. Outside it the getter returns 0 and the setter
        /// drops the value, so setting 5 in path mode leaves LimitValueUpDown unchanged.
        /// </summary>
        public int LimitValue
        {
            get
            {
                if (IsPathLimitMode)
                {
                    return LimitValueUpDown;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                if (IsPathLimitMode)
                {
                    LimitValueUpDown = value;
                }
            }
        }

        public ExcludeItemsViewModel(ILogger<DialogViewModelBase> logger) : base(logger)
        {
        }

        public override bool SaveData(object owner)
        {
            // Only the active mode's text is checked, so whitespace-only text passes and
            // LimitValue is not validated. After the warning is shown, false is returned.
            if (!string.IsNullOrEmpty(ExcludeValue))
            {
                return true;
            }
            else
            {
                MessageBox.Show("Please enter the directory paths or name that you want to exclude!", "No value", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
        }

        /// <summary>
        /// The generated hook runs only when ExcludeType gets a different value. Each flag compares
        /// against a different enum member, so at most one ends up true.
        /// </summary>
        partial void OnExcludeTypeChanged(ExcludeItem.ExcludeType value)
        {
            IsPathMode = value == ExcludeItem.ExcludeType.DirectoryPath;
            IsNameMode = value == ExcludeItem.ExcludeType.DirectoryName;
            IsPathLimitMode = value == ExcludeItem.ExcludeType.DirectoryLimit;
            IsAccountContainMode = value == ExcludeItem.ExcludeType.AccountNameContains;
        }

        [RelayCommand]
        void Browse()
        {
            // The using block disposes the Windows Forms dialog once it has closed.
            using (System.Windows.Forms.FolderBrowserDialog folderBrowserDialog = new(){Description= "Select the directory you want to exclude", UseDescriptionForTitle =true})
            {
                if(folderBrowserDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // The path goes through ExcludeValue, so it lands in whichever field the
                    // current mode uses, not necessarily PathValue.
                    ExcludeValue = folderBrowserDialog.SelectedPath;
                }
            }
        }
    }
}
