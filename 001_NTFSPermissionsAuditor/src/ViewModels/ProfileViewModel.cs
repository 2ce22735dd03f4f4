/*
 * Edits one profile in a tab: the directories it audits, its directory and account exclusions and
 * its base filter group, all stored in the SQLite database through the injected context. The
 * constructor loads the filter groups and a blank profile, and LoadProfile swaps in another
 * profile, splitting its ExcludedItems into two collections for the view. The commands add or
 * remove entries through dialogs and keep ExcludedItems and the matching split collection in step.
 * Save and StartAudit both write through SaveProfile, which then updates the last used profile id,
 * this tab's caption and the home view's profile list.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.ViewModels;

/* View model for the profile editor tab
 */
public partial class ProfileViewModel : ViewModelBaseWithId
{
    private readonly ILogger<ProfileViewModel> _log;
    /// <summary>
    /// SaveProfile adds only profiles whose Id is 0, so changes to a stored profile reach the
    /// database through this context's tracking of the entity LoadProfile read from it.
    /// </summary>
    private readonly SQLiteDbContext _db;
    private readonly IDialogFacade _dialog;
    private readonly UserSettingsHelper _settings;

    /// <summary>
    /// Every command works on this profile, and LoadProfile replaces it as a whole.
    /// </summary>
    [ObservableProperty]
    private Profile selectedProfile = new();

    [ObservableProperty]
    private ObservableCollection<FilterGroup> filterGroups;

    [ObservableProperty]
    private ExcludeItem? selectedDirectoryExclude;

    [ObservableProperty]
    private ExcludeItem? selectedAccountExclude;

    // Caption of this tab's menu entry, renamed when the profile is saved under a new name
    [ObservableProperty]
    private TextBlock? menuTextBlock;

    public ProfileViewModel(
        ILogger<ProfileViewModel> logger,
        SQLiteDbContext dbContext,
        IDialogFacade dialogFacade,
        UserSettingsHelper userSettings)
    {
        _log = logger;
        _db = dbContext;
        _dialog = dialogFacade;
        _settings = userSettings;

        // Filters are loaded first, then editing starts on a new, unsaved profile.
        RefreshFilters();
        LoadProfile(null);
    }

    /// <summary>
    /// Edits the given profile, loaded with its directories and exclusions, or a new one when
    /// null.
    /// </summary>
    public void LoadProfile(Profile? profile)
    {
        // Id 0 marks a profile never saved: it is edited as given, or a fresh one is made for
        // null. Any other id is read again from the database with its directories, exclusions and
        // filter group with items, e.g. Id 5 loads the row with Id 5, and First throws if that row
        // no longer exists.
        Profile edited = profile == null || profile.Id == 0
            ? profile ?? new Profile()
            : _db.Profiles
                .Include(x => x.Directories)
                .Include(x => x.ExcludedItems)
                .Include(x => x.BaseFilterGroup)
                    .ThenInclude(g => g.FilterItems)
                .First(x => x.Id == profile.Id);

        // Both lists are rebuilt from ExcludedItems on every load; an item of type
        // PrincipalAccountName or AccountNameContains goes to ExcludedAccounts, any other type to
        // ExcludedDirectories.
        edited.ExcludedDirectories = new ObservableCollection<ExcludeItem>(
            edited.ExcludedItems.Where(x => !IsAccountExclude(x.Type)));
        edited.ExcludedAccounts = new ObservableCollection<ExcludeItem>(
            edited.ExcludedItems.Where(x => IsAccountExclude(x.Type)));

        // Assigned last, so the view is notified only once the split lists are ready.
        SelectedProfile = edited;
    }

    /// <summary>
    /// Reloads the filter groups the profile can use (after they were edited in the filter list).
    /// </summary>
    public void RefreshFilters()
    {
        // The whole collection is replaced, sorted by name, so the view rebinds to the new list.
        FilterGroups = new ObservableCollection<FilterGroup>(_db.FilterGroups
            .Include(x => x.FilterItems)
            .OrderBy(x => x.Name)
            .ToList());
    }

    /// <summary>
    /// Only these two types count as account exclusions; every other type is handled as a directory
    /// exclusion.
    /// </summary>
    private static bool IsAccountExclude(ExcludeItem.ExcludeType type) =>
        type == ExcludeItem.ExcludeType.PrincipalAccountName || type == ExcludeItem.ExcludeType.AccountNameContains;

    /// <summary>
    /// New entries start ticked and point back to the profile; no check is made for a path already
    /// in the list.
    /// </summary>
    private void AddDirectory(string path)
    {
        SelectedProfile.Directories.Add(new DirectoryItem
        {
            DirectoryPath = path,
            IsSelected = true,
            Profile = SelectedProfile
        });
    }

    #region Directories

    [RelayCommand]
    private void AddFolder()
    {
        var result = _dialog.ShowAddFolderDialog(null, SelectedProfile.LastDirectory);
        if (result.DialogResult == DialogResult.Save && !string.IsNullOrWhiteSpace(result.FolderPath))
        {
            AddDirectory(result.FolderPath);
            // Remembered so the next folder dialog opens at the folder chosen last.
            SelectedProfile.LastDirectory = result.FolderPath;
        }
    }

    [RelayCommand]
    private void ImportFolders()
    {
        var result = _dialog.ShowImportFoldersDialog(null, SelectedProfile.LastDirectory);
        // Nothing happens when the dialog is cancelled or the file is missing.
        if (result.DialogResult == DialogResult.Save && !string.IsNullOrEmpty(result.ImportPath) && File.Exists(result.ImportPath))
        {
            // One path per line: blank lines are skipped and the rest trimmed, e.g. "  D:\Data  "
            // becomes "D:\Data".
            foreach (var line in File.ReadAllLines(result.ImportPath))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    AddDirectory(line.Trim());
                }
            }
        }
    }

    [RelayCommand]
    private void FindShares()
    {
        var result = _dialog.ShowFindSharesDialog(null, SelectedProfile.LastDirectory);
        if (result.DialogResult == DialogResult.Save && result.SharesList != null)
        {
            // Only the shares ticked in the dialog are added.
            foreach (var share in result.SharesList.Where(x => x.IsSelected))
            {
                AddDirectory(share.Path);
            }
        }
    }

    /// <summary>
    /// Removes the ticked directories.
    /// </summary>
    [RelayCommand]
    private void RemoveDirectory()
    {
        SelectedProfile.RemoveSelectedDirectories();
    }

    [RelayCommand]
    private void SelectAllDirectories()
    {
        foreach (var dir in SelectedProfile.Directories)
        {
            dir.IsSelected = true;
        }
    }

    [RelayCommand]
    private void DeselectAllDirectories()
    {
        foreach (var dir in SelectedProfile.Directories)
        {
            dir.IsSelected = false;
        }
    }

    #endregion

    #region Exclusions

    [RelayCommand]
    private void AddExclude(ExcludeItem.ExcludeType excludeType)
    {
        // The exclusion type comes in as the command parameter; the dialog supplies the value and
        // depth limit.
        var result = _dialog.ShowExcludeItemDialog(null, excludeType);
        if (result.DialogResult == DialogResult.Save && !string.IsNullOrEmpty(result.ExcludeValue))
        {
            AddExcludeItem(new ExcludeItem
            {
                Type = excludeType,
                Value = result.ExcludeValue,
                ExcludeDepthLimit = result.LimitValue,
                Profile = SelectedProfile
            });
        }
    }

    [RelayCommand]
    private void AddPrincipalExclude()
    {
        var result = _dialog.ShowExcludePrincipalDialog(null, SelectedProfile);
        // An account exclusion keeps both the account name and its SID from the dialog.
        if (result.DialogResult == DialogResult.Save && !string.IsNullOrEmpty(result.AccountName))
        {
            AddExcludeItem(new ExcludeItem
            {
                Type = ExcludeItem.ExcludeType.PrincipalAccountName,
                Value = result.AccountName,
                SidValue = result.AccountSIDValue,
                Profile = SelectedProfile
            });
        }
    }

    /// <summary>
    /// The item must go into ExcludedItems, which belongs to the profile, and into the split list
    /// the view shows; adding it to only one leaves the view and the saved profile out of step.
    /// </summary>
    private void AddExcludeItem(ExcludeItem item)
    {
        SelectedProfile.ExcludedItems.Add(item);
        if (IsAccountExclude(item.Type))
        {
            SelectedProfile.ExcludedAccounts.Add(item);
        }
        else
        {
            SelectedProfile.ExcludedDirectories.Add(item);
        }
    }

    [RelayCommand]
    private void RemoveExclude(ExcludeItem? item)
    {
        if (item == null)
        {
            return;
        }

        // Removing from all three lists needs no type check, since removing an item a collection
        // lacks just returns false.
        SelectedProfile.ExcludedItems.Remove(item);
        SelectedProfile.ExcludedDirectories.Remove(item);
        SelectedProfile.ExcludedAccounts.Remove(item);
    }

    #endregion

    [RelayCommand]
    private void ClearFilterGroup()
    {
        // Only the reference is cleared; the filter group itself stays in the list.
        SelectedProfile.BaseFilterGroup = null;
    }

    [RelayCommand]
    private void Save()
    {
        SaveProfile();
    }

    [RelayCommand]
    private void StartAudit()
    {
        // The report is saved against the profile, so it must be in the database first.
        if (SaveProfile())
        {
            App.ServiceProvider.GetRequiredService<MainViewModel>().StartAudit(SelectedProfile);
        }
    }

    private bool SaveProfile()
    {
        // Without a name nothing is written and false is returned, so StartAudit does not run.
        if (string.IsNullOrWhiteSpace(SelectedProfile.Name))
        {
            MessageBox.Show("Please enter a name for the profile!", "No name", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        try
        {
            // Only a profile never saved is added; a loaded one is already known to the context.
            if (SelectedProfile.Id == 0)
            {
                _db.Profiles.Add(SelectedProfile);
            }
            _db.SaveChanges();
        }
        catch (System.Exception ex)
        {
            // Errors are logged and shown, and false stops StartAudit.
            _log.LogError(ex, "Failed to save profile.");
            MessageBox.Show("The profile could not be saved: " + ex.Message, "Save profile", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // Read after SaveChanges, so a newly added profile's id is recorded once the database has
        // assigned it.
        _settings.LastUsedProfileId = SelectedProfile.Id;
        if (MenuTextBlock != null)
        {
            // Renames this tab's menu entry to match a changed profile name.
            MenuTextBlock.Text = SelectedProfile.Name;
        }
        // Reloads the home view's profile list so it shows the new or renamed profile.
        App.ServiceProvider.GetRequiredService<MainViewModel>().HomeViewModel.RefreshProfiles();
        return true;
    }
}
