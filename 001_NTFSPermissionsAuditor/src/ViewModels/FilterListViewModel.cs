/*
 * Loads filter groups and their items from the SQLite context into a bindable list and lets the
 * user create, edit or delete groups through dialogs. Each change that is saved or confirmed
 * reloads the list from the database and raises OnFiltersEdited. The selected group decides
 * whether the edit and delete commands can run.
 */
using System.Collections.ObjectModel;
using System.Windows;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.TaskScheduler;
using Microsoft.Win32;

using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.ViewModels;

/* View model for the filter list view
 */
public partial class FilterListViewModel : ViewModelBaseWithId
{
    // Ref. to generic descendant to allow for polymorphism
    public override int ViewModelId { get { return _viewModelId; } }
    private int _viewModelId = MainViewModel.FilterListViewModelId;

    private readonly ILogger<SettingsViewModel> _log;
    private readonly SQLiteDbContext _db;
    private readonly IDialogFacade _dialog;
    private readonly UserSettingsHelper _userSettings;
    private readonly LicenseHelper _license;

    /// <summary>
    /// Raised with a null sender, so handlers must not depend on the sender argument.
    /// </summary>
    public event EventHandler<EventArgs>? OnFiltersEdited;

    public FilterListViewModel(
        SQLiteDbContext dbContext,
        IDialogFacade dialogFacade)
    {
        _db = dbContext;
        _dialog = dialogFacade;

        // Runs only after _db is assigned, so the list and first selection exist before the view
        // binds.
        RefreshFilterList();
    }

    private void RefreshFilterList()
    {
        // Builds a new collection rather than clearing the old one, so the generated property
        // raises its change notification. Include loads each group's FilterItems in the same
        // query.
        this.FilterGroups = new ObservableCollection<FilterGroup>(
            _db.FilterGroups
            .Include(x => x.FilterItems)
            .ToList()
        );

        // Select the first filter in list if there are filters at all
        SelectedFilterGroup = FilterGroups.FirstOrDefault();
    }

    #region Bindables

    [ObservableProperty]
    private ObservableCollection<FilterGroup> filterGroups;

    /// <summary>
    /// Each selection change re-evaluates the edit and delete commands; an empty list leaves the
    /// selection null and disables both.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditFilterGroupCommand))]
    [NotifyCanExecuteChangedFor(nameof(DeleteFilterGroupCommand))]
    private FilterGroup selectedFilterGroup;

    #endregion // Bindables

    #region Commands

    [RelayCommand]
    private void NewFilterGroup(object owner)
    {
        // Passing null opens the dialog with no existing group. The command parameter must be a
        // Window, or the cast throws InvalidCastException.
        var vm = _dialog.ShowFilterManagerDialog((Window)owner, null);
        if (vm.DialogResult == DialogResult.Save)
        {
            RefreshFilterList();
            OnFiltersEdited?.Invoke(null, new EventArgs());
        }
    }

    private bool HaveSelectedFilterGroup()
    {
        return SelectedFilterGroup != null;
    }

    [RelayCommand(CanExecute = nameof(HaveSelectedFilterGroup))]
    private void EditFilterGroup(object owner)
    {
        var vm = _dialog.ShowFilterManagerDialog((Window)owner, SelectedFilterGroup);

        // Only refresh filter list on save
        if (vm.DialogResult == DialogResult.Save)
        {
            RefreshFilterList();
            OnFiltersEdited?.Invoke(null, new EventArgs());
        }
    }

    [RelayCommand(CanExecute = nameof(HaveSelectedFilterGroup))]
    private void DeleteFilterGroup(object owner)
    {
        // Repeats the CanExecute check because the command method can still be called while
        // nothing is selected.
        if (SelectedFilterGroup == null)
        {
            return;
        }

        var vm = _dialog.ShowYesNoQuestionDialog(
                (Window)owner,
                "Confirm deletion",
                string.Format("Are you sure you want to delete the selected filter ('{0}')?", SelectedFilterGroup.Name),
                "Yes",
                "No",
                false
        );

        if (vm.DialogResult == DialogResult.Yes)
        {
            // Marking the tracked entity Deleted makes SaveChanges remove its row before the list
            // is reloaded.
            _db.Entry(SelectedFilterGroup).State = EntityState.Deleted;
            _db.SaveChanges();

            RefreshFilterList();
            OnFiltersEdited?.Invoke(null, new EventArgs());
        }
    }
    #endregion // Commands
}
