/*
 * View model for editing a filter group, which is a named, ordered list of conditions joined by
 * AND/OR links and stored through SQLiteDbContext. Callers must first call NewFilterGroup or
 * EditFilterGroup to set ActiveFilterGroup, because the commands and SaveData all dereference it.
 * The add commands insert a condition and raise AddFilterEvent, and RemoveFilter always keeps at
 * least one condition. SaveData runs Validate, which puts the first problem it finds into
 * ErrorMessage, then either adds a new group or saves edits to an existing one.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;

namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class FilterManagerViewModel : DialogViewModelBase
    {
        SQLiteDbContext _db;

        [ObservableProperty]
        [NotNull]
        public partial FilterGroup? ActiveFilterGroup { get; set; }
        [ObservableProperty]
        [NotNull]
        public partial string? ErrorMessage { get; set; }

        public event EventHandler AddFilterEvent;
        public event EventHandler CloseEvent;

        public FilterManagerViewModel(ILogger<DialogViewModelBase> logger, SQLiteDbContext dbContext) : base(logger)
        {
            _db = dbContext;
        }

        [RelayCommand]
        void AddAndFilter(FilterItem? filterItem)
        {
            AddFilter(filterItem, "AND");
        }

        [RelayCommand]
        void AddOrFilter(FilterItem? filterItem)
        {
            AddFilter(filterItem, "OR");
        }

        public override bool SaveData(object owner)
        {
            if (Validate())
            {
                // An Id of 0 marks a group that is not stored yet. Success is then judged by
                // SaveChanges reporting written rows.
                if(ActiveFilterGroup.Id == 0)
                {
                    _db.FilterGroups.Add(ActiveFilterGroup);
                    return _db.SaveChanges() > 0;
                }

                // An existing group counts as saved even when nothing changed and SaveChanges
                // returns 0.
                _db.SaveChanges();
                return true;
            }
            return false;
        }

        private void AddFilter(FilterItem? filterItem, string link)
        {
            // The first condition never gets a link, whichever command was used; for example,
            // AddAndFilter on an empty list creates an item with an empty link.
            if (ActiveFilterGroup.FilterItems.Count == 0)
            {
                link = string.Empty;
            }

            FilterItem newItem = new FilterItem(link);

            if (filterItem != null)
            {
                int index = ActiveFilterGroup.FilterItems.IndexOf(filterItem);
                // When the given item is not in the list, nothing is inserted, but AddFilterEvent
                // is still raised.
                if (index > -1)
                {
                    ActiveFilterGroup.FilterItems.Insert(index + 1, newItem);
                }
            }
            else
            {
                ActiveFilterGroup.FilterItems.Add(newItem);
            }

            AddFilterEvent?.Invoke(this, new EventArgs());
        }

        [RelayCommand]
        void RemoveFilter(FilterItem? filterItem)
        {
            // The last remaining condition cannot be removed; with a single item this method does
            // nothing.
            if (ActiveFilterGroup.FilterItems.Count > 1)
            {
                if(filterItem != null)
                {
                    ActiveFilterGroup.FilterItems.Remove(filterItem);
                }

                if(ActiveFilterGroup.FilterItems.Count > 0)
                {
                    // Resets the link of whichever item is now first. For example, removing A from
                    // [A, B(AND), C(OR)] leaves B with NO_LINK.
                    ActiveFilterGroup.FilterItems[0].FilterLink = FilterItem.NO_LINK;
                }
            }
        }

        private bool Validate()
        {
            ErrorMessage = "";

            if (String.IsNullOrEmpty(ActiveFilterGroup.Name))
            {
                ErrorMessage = "Filter name required!";
                return false;
            }

            if (ActiveFilterGroup.FilterItems.Count == 0)
            {
                ErrorMessage = "Filter condition is mandatory!";
                return false;
            }

            foreach (FilterItem item in ActiveFilterGroup.FilterItems)
            {
                // Field and Operation values of 0 or below are treated as not chosen.
                if(item.Field <= 0)
                {
                    ErrorMessage = "Condition field is mandatory!";
                    return false;
                }

                if(item.Operation <= 0)
                {
                    ErrorMessage = "Condition operation is mandatory!";
                    return false;
                }

                // Only the IsEmpty and NotEmpty operations may leave the value empty.
                if (String.IsNullOrEmpty(item.FilterValue) && item.Operation != FilterOperation.NotEmpty && item.Operation != FilterOperation.IsEmpty)
                {
                    ErrorMessage = "Condition value is mandatory!";
                    return false;
                }
            }

            return true;
        }

        public void CleanUpEventHandlers()
        {
            // Removes every subscriber to both events, not only those added by one window.
            AddFilterEvent = null;
            CloseEvent = null;
        }

        public void NewFilterGroup()
        {
            ActiveFilterGroup = null!;
            ActiveFilterGroup = new FilterGroup();
            ActiveFilterGroup.Name = "New filter";
            // Starts the new group with one blank condition that has no link.
            AddFilter(null!, string.Empty);
        }

        public void EditFilterGroup(FilterGroup filterGroup)
        {
            // Setting null first means the generated setter sees a change even when the same group
            // is passed again, so bindings to the property are notified.
            ActiveFilterGroup = null!;
            ActiveFilterGroup = filterGroup;

            // A stored group with no conditions gets one blank condition, so there is always at
            // least one to fill in.
            if(ActiveFilterGroup.FilterItems.Count == 0)
            {
                AddFilter(null!, string.Empty);
            }
        }
    }
}
