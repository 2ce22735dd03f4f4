/*
 * Holds one progress entry as a pair of strings, a label and its value. Changes are raised as
 * property-change notifications through the MVVM Light ObservableObject base, so bound views
 * refresh when either string changes.
 */
using System;
using Alphaleonis.Win32.Filesystem;
using NTFSPermissionsAuditor.Utils;
using Alphaleonis.Win32.Security;
using GalaSoft.MvvmLight;
using NTFSPermissionsAuditor.Resources;
using System.Resources;

namespace NTFSPermissionsAuditor.Model
{
    public class AuditProgressItem : ObservableObject
    {
        public const string ProgressItemPropertyName = "ProgressItem";
        private string _progressItem = String.Empty;
        public string ProgressItem
        {
            get
            {
                return _progressItem;
            }
            set
            {
                // Set stores the value and raises a notification under ProgressItemPropertyName
                // only when the value differs. The constant must match the property name, or
                // bindings miss the update.
                Set<string>(ProgressItemPropertyName, ref _progressItem, value);
            }
        }


        public const string ProgressValuePropertyName = "ProgressValue";
        private string _progressValue = String.Empty;
        public string ProgressValue
        {
            get
            {
                return _progressValue;
            }
            set
            {
                Set<string>(ProgressValuePropertyName, ref _progressValue, value);
            }
        }

        /// <summary>
        /// Both values are assigned through the setters, so construction also raises change
        /// notifications.
        /// </summary>
        public AuditProgressItem(string item, string value)
        {
            this.ProgressItem = item;
            this.ProgressValue = value;
        }

    }
}
