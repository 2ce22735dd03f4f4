/*
 * Holds one directory path that belongs to a Profile, plus a selection flag, as properties that
 * notify bindings when they change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;

namespace NTFSPermissionsAuditor.Models
{
    public class DirectoryItem : ObservableObject
    {
        public int Id { get; set; }

        /// <summary>
        /// ProfileId and Profile together refer to the owning Profile.
        /// </summary>
        public int ProfileId { get; set; }

        public Profile Profile { get; set; }

        public const string DirectoryPathPropertyName = "DirectoryPath";
        private string _directoryPath = string.Empty;

        public string DirectoryPath
        {
            get
            {
                return _directoryPath;
            }

            set
            {
                SetProperty(ref _directoryPath, value);
            }
        }

        /// <summary>
        /// Like DirectoryPath, IsSelected raises PropertyChanged only when its value actually
        /// changes.
        /// </summary>
        public const string IsSelectedPropertyName = "IsSelected";
        private bool _isSelected;

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                SetProperty(ref _isSelected, value);
            }
        }


        public DirectoryItem()
        {
        }
    }
}
