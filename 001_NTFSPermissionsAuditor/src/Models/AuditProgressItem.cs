/*
 * Holds one label-and-value pair of audit progress as strings that notify bindings when they
 * change.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NTFSPermissionsAuditor.Models
{
    public class AuditProgressItem : ObservableObject
    {
        /// <summary>
        /// The PropertyName constants spell out the property names for code that refers to the
        /// properties by string.
        /// </summary>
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
                // SetProperty stores the value and raises PropertyChanged only when the value
                // differs.
                SetProperty(ref _progressItem, value);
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
                SetProperty(ref _progressValue, value);
            }
        }

        /// <summary>
        /// Both values go through the properties, although no handler can be attached yet at this
        /// point.
        /// </summary>
        public AuditProgressItem(string item, string value)
        {
            this.ProgressItem = item;
            this.ProgressValue = value;
        }

    }
}
