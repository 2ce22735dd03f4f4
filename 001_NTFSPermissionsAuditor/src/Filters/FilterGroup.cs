/*
 * Holds the name and conditions of a saved filter as observable properties for binding.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NTFSPermissionsAuditor.Filters
{
    /// <summary>
    /// Named list of filter conditions (a saved filter)
    /// </summary>
    public partial class FilterGroup : ObservableObject
    {
        public int Id { get; set; }

        [ObservableProperty]
        private string name;

        [ObservableProperty]
        private ObservableCollection<FilterItem> filterItems = new ObservableCollection<FilterItem>();

        /// <summary>
        /// Controls that list groups display each one by its Name.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
