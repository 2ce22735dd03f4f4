/*
 * Lists the saved audit profiles for the home view and turns user actions on them into
 * MainViewModel calls: edit a profile, create a new one, start an audit, or delete one after
 * confirmation. RefreshProfiles reloads the list from the database in the constructor and after
 * each delete. It restores the selection by Id, falling back first to the last used profile and
 * then to the first one. The run and delete commands are enabled only while a profile is selected,
 * and the attributes on selectedProfile make them re-check whenever the selection changes.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Dialogs;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.ViewModels;

/* View model for the home view: the list of audit profiles
 */
public partial class HomeViewModel : ViewModelBaseWithId
{
    public override int ViewModelId => _viewModelId;
    /// <summary>
    /// Fixed to HomeViewModelId, which is the id MainViewModel uses to find this view.
    /// </summary>
    private int _viewModelId = MainViewModel.HomeViewModelId;

    private readonly ILogger<HomeViewModel> _log;
    private readonly SQLiteDbContext _db;
    private readonly IDialogFacade _dialog;
    private readonly UserSettingsHelper _settings;

    [ObservableProperty]
    private ObservableCollection<Profile> profiles;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(RunAuditCommand))]
    private Profile? selectedProfile;

    public HomeViewModel(
        ILogger<HomeViewModel> logger,
        SQLiteDbContext dbContext,
        IDialogFacade dialogFacade,
        UserSettingsHelper userSettings)
    {
        _log = logger;
        _db = dbContext;
        _dialog = dialogFacade;
        _settings = userSettings;

        RefreshProfiles();
    }

    /// <summary>
    /// Reloads the profiles with what an audit reads (directories, exclusions and the filter
    /// group with its items) and keeps the selection, else selects the last used profile.
    /// </summary>
    public void RefreshProfiles()
    {
        // Compares ids rather than objects because the list is rebuilt. With no selection, for
        // example just after a delete, the last used profile id from the settings is tried
        // instead.
        int selectedId = SelectedProfile?.Id ?? _settings.LastUsedProfileId;

        Profiles = new ObservableCollection<Profile>(_db.Profiles
            .Include(x => x.Directories)
            .Include(x => x.ExcludedItems)
            .Include(x => x.BaseFilterGroup)
                .ThenInclude(g => g.FilterItems)
            .OrderBy(x => x.Name)
            .ToList());

        // Falls back to the first profile by name, and to null when no profile exists; null
        // disables the run and delete commands.
        SelectedProfile = Profiles.FirstOrDefault(x => x.Id == selectedId) ?? Profiles.FirstOrDefault();
    }

    private bool HaveSelectedProfile() => SelectedProfile != null;

    /// <summary>
    /// Resolved from the application's service provider on each use rather than injected through
    /// the constructor.
    /// </summary>
    private static MainViewModel MainViewModel => App.ServiceProvider.GetRequiredService<MainViewModel>();

    [RelayCommand]
    private void Edit(Profile? profile)
    {
        // A double-click on the empty part of the list passes no profile.
        if (profile == null)
        {
            return;
        }

        MainViewModel.OpenProfile(profile);
    }

    [RelayCommand]
    private void NewProfile()
    {
        MainViewModel.OpenProfile(null);
    }

    [RelayCommand(CanExecute = nameof(HaveSelectedProfile))]
    private void RunAudit()
    {
        // Saved before the audit starts so that the next refresh selects this profile again.
        _settings.LastUsedProfileId = SelectedProfile.Id;
        MainViewModel.StartAudit(SelectedProfile);
    }

    [RelayCommand(CanExecute = nameof(HaveSelectedProfile))]
    private void DeleteProfile(object owner)
    {
        if (SelectedProfile == null)
        {
            return;
        }

        string question = string.Format("Are you sure you want to delete the profile '{0}'?", SelectedProfile.Name);
        // A profile that already has reports gets the history warning placed in front of the
        // question.
        if (_db.Reports.Any(x => x.ProfileId == SelectedProfile.Id))
        {
            question = "If you delete this profile you will also delete all of its audit results history." + System.Environment.NewLine + question;
        }

        // The command parameter is cast to Window and used as the dialog's owner.
        var result = _dialog.ShowYesNoQuestionDialog((Window)owner, "Delete profile", question, "Yes", "No", false);
        if (result.DialogResult != DialogResult.Yes)
        {
            return;
        }

        try
        {
            _db.Profiles.Remove(SelectedProfile);
            _db.SaveChanges();
        }
        catch (System.Exception ex)
        {
            _log.LogError(ex, "Failed to delete profile.");
            // Undo the removal so that the next SaveChanges does not try it again.
            foreach (var entry in _db.ChangeTracker.Entries().Where(x => x.State == EntityState.Deleted).ToList())
            {
                entry.State = EntityState.Unchanged;
            }
            MessageBox.Show("The profile could not be deleted: " + ex.Message, "Delete profile", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Cleared so that RefreshProfiles picks the last used profile, or else the first one,
        // instead of the removed object.
        SelectedProfile = null;
        RefreshProfiles();
    }
}
