/*
 * Edits one FilterGroup, the active group, as an ordered list of filter conditions joined by AND
 * or OR links. Lazily created commands add a condition after a given one, remove one, or validate
 * before closing. The view listens to AddFilterEvent and CloseEvent, and CleanUpEventHandlers
 * clears both. NewFilterGroup and EditFilterGroup load the group to edit and make sure it has at
 * least one condition. Save writes the group through its own Save with a DBHelper.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Views;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.View;
using System;
using System.Collections.Generic;

namespace NTFSPermissionsAuditor.ViewModel
{
    public class FilterManagerViewModel : ViewModelBase
    {
        private RelayCommand<FilterItem> _addAndFilterCommand;
        private RelayCommand<FilterItem> _addOrFilterCommand;
        private RelayCommand<FilterItem> _removeFilterCommand;
        private RelayCommand _saveCommand;
        /// <summary>
        /// Each command is created on first access and cached, so every later access returns the
        /// same instance.
        /// </summary>
        public RelayCommand<FilterItem> AddAndFilterCommand
        {
            get
            {
                return _addAndFilterCommand
                    ?? (_addAndFilterCommand = new RelayCommand<FilterItem>(filterItem =>
                    {
                        AddFilter(filterItem, "AND");
                        return;
                    }));
            }
        }

        public RelayCommand<FilterItem> AddOrFilterCommand
        {
            get
            {
                return _addOrFilterCommand
                    ?? (_addOrFilterCommand = new RelayCommand<FilterItem>(filterItem =>
                    {
                        AddFilter(filterItem, "OR");
                        return;
                    }));
            }
        }

        public RelayCommand<FilterItem> RemoveFilterCommand
        {
            get
            {
                return _removeFilterCommand
                    ?? (_removeFilterCommand = new RelayCommand<FilterItem>(filterItem =>
                    {
                        RemoveFilter(filterItem);
                        return;
                    }));
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return _saveCommand
                    ?? (_saveCommand = new RelayCommand(() =>
                    {
                        ValidateAndCloseWindow();
                        return;
                    }));
            }
        }

        /// <summary>
        /// AddFilterEvent fires after each add attempt; CloseEvent fires only when validation
        /// passes.
        /// </summary>
        public event EventHandler AddFilterEvent;
        public event EventHandler CloseEvent;
        /// <summary>
        /// The <see cref="ActiveFilterGroup" /> property's name.
        /// </summary>
        public const string ActiveFilterGroupPropertyName = "ActiveFilterGroup";

        private FilterGroup _activeFilterGroup = null;

        /// <summary>
        /// Gets the ActiveFilterGroup property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public FilterGroup ActiveFilterGroup
        {
            get
            {
                return _activeFilterGroup;
            }

            set
            {
                Set<FilterGroup>(ActiveFilterGroupPropertyName, ref _activeFilterGroup, value);
            }
        }

        /// <summary>
        /// The <see cref="ErrorMessage" /> property's name.
        /// </summary>
        public const string ErrorMessagePropertyName = "ErrorMessage";

        private string _errorMessage = string.Empty;

        /// <summary>
        /// Gets the ErrorMessage property.
        /// Changes to that property's value raise the PropertyChanged event. 
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _errorMessage;
            }

            set
            {
                Set<string>(ErrorMessagePropertyName, ref _errorMessage, value);
            }
        }

        public FilterManagerViewModel()
        {
            this.ActiveFilterGroup = new FilterGroup();
        }

        /// <summary>
        /// Creates a FilterItem with the given link and inserts it right after filterItem, or
        /// appends it when filterItem is null; with conditions A and B, adding after A gives A,
        /// new, B. The first condition of a group never gets a link. If filterItem is not in the
        /// list nothing is added, yet AddFilterEvent still fires.
        /// </summary>
        private void AddFilter(FilterItem filterItem, string link)
        {
            //override link if this is the first filter
            if (this.ActiveFilterGroup.FilterItems.Count == 0)
            {
                link = string.Empty;
            }
            FilterItem newItem = new FilterItem(link);
            if (filterItem != null)
            {
                int index = this.ActiveFilterGroup.FilterItems.IndexOf(filterItem);
                if (index > -1)
                {
                    this.ActiveFilterGroup.FilterItems.Insert(index + 1, newItem);
                }
            }
            else
            {
                this.ActiveFilterGroup.FilterItems.Add(newItem);
            }
            if (AddFilterEvent != null)
                AddFilterEvent(this, new EventArgs());
        }

        /// <summary>
        /// Keeps at least one condition, so a group with a single condition is left unchanged.
        /// After a removal the new first condition's FilterLink is set to -1, because the first
        /// condition has no link.
        /// </summary>
        private void RemoveFilter(FilterItem filterItem)
        {
            if (this.ActiveFilterGroup.FilterItems.Count > 1)
            {
                if (filterItem != null)
                {
                    //remove only if it's not the last item
                    this.ActiveFilterGroup.FilterItems.Remove(filterItem);
                }
                if (this.ActiveFilterGroup.FilterItems.Count > 0)
                {
                    //no filter link for the first filter condition
                    this.ActiveFilterGroup.FilterItems[0].FilterLink = -1;
                }
            }
        }
        /// <summary>
        /// Checks in order and stops at the first failure, setting ErrorMessage. The group needs a
        /// name and at least one condition. Each condition needs a positive Field and Operation,
        /// and a value unless the operation is Exists or NotExists. Only a group that passes every
        /// check raises CloseEvent.
        /// </summary>
        private void ValidateAndCloseWindow()
        {
            ErrorMessage = "";
            if (string.IsNullOrEmpty(this.ActiveFilterGroup.Name))
            {
                ErrorMessage = "Filter name required!";
                return;
            }
            if (this.ActiveFilterGroup.FilterItems.Count == 0)
            {
                ErrorMessage = "Filter condition is mandatory!";
                return;
            }
            foreach (FilterItem filterItem in this.ActiveFilterGroup.FilterItems)
            {
                if (filterItem.Field <= 0)
                {
                    ErrorMessage = "Condition field is mandatory!";
                    return;
                }
                if (filterItem.Operation <= 0)
                {
                    ErrorMessage = "Condition operation is mandatory!";
                    return;
                }
                if (string.IsNullOrEmpty(filterItem.FilterValue) && filterItem.Operation != (int)FilterOperation.NotExists 
                    && filterItem.Operation != (int)FilterOperation.Exists)
                {
                    ErrorMessage = "Condition value is mandatory!";
                    return;
                }
            }
            if (CloseEvent != null)
                CloseEvent(this, new EventArgs());
        }

        public void CleanUpEventHandlers()
        {
            AddFilterEvent = null;
            CloseEvent = null;
        }

        /// <summary>
        /// Returns the group's own Save result, or -1 when there is no active group.
        /// </summary>
        public int Save(DBHelper dBHelper)
        {
            if (this.ActiveFilterGroup != null)
            {
                return this.ActiveFilterGroup.Save(dBHelper);
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Starts a fresh group with one empty condition, so the editor never opens on an empty
        /// list.
        /// </summary>
        public void NewFilterGroup()
        {
            ActiveFilterGroup = null;
            ActiveFilterGroup = new FilterGroup();
            AddFilter(null, string.Empty);
        }

        public void EditFilterGroup(FilterGroup filterGroup)
        {
            // Clearing first raises a change even when the same group instance is passed in again,
            // so bindings refresh.
            ActiveFilterGroup = null;
            ActiveFilterGroup = filterGroup;
            // A group loaded without conditions gets one empty condition to edit.
            if (ActiveFilterGroup.FilterItems.Count == 0)
            {
                AddFilter(null, string.Empty);
            }
        }
    }
}
