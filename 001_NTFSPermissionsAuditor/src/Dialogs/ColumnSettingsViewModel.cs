/*
 * Backs a dialog for choosing which export columns to include. The constructor builds one item per
 * ExportColumn value, ticks all of them, then unticks every column whose integer code is listed in
 * the comma-separated ExportColumnSettings user setting. SaveData stores the codes of the unticked
 * columns, so a column counts as included unless it is listed. SelectAll and DeselectAll set every
 * item's IsSelected flag at once.
 */
using System.Linq;

using Microsoft.Extensions.Logging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.Database;


namespace NTFSPermissionsAuditor.Dialogs
{
    public partial class ColumnSettingsViewModel : DialogViewModelBase
    {
        private readonly SQLiteDbContext _db;
        private readonly UserSettingsHelper _userSettings;

        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<ExportColumnItem> selectedColumns;


        [RelayCommand]
        private void SelectAll()
        {
            foreach(var item in SelectedColumns)
            {
                item.IsSelected = true;
            }
        }

        [RelayCommand]
        private void DeselectAll()
        {
            foreach (var item in SelectedColumns)
            {
                item.IsSelected = false;
            }
        }

        public ColumnSettingsViewModel(ILogger<DialogViewModelBase> logger, SQLiteDbContext dbContext, UserSettingsHelper userSettings) : base(logger)
        {
            _db = dbContext;
            _userSettings = userSettings;

            SelectedColumns = new System.Collections.ObjectModel.ObservableCollection<ExportColumnItem>();

            // Items are ordered by display name, so the list order is not the numeric order of the
            // enum.
            foreach (ExportColumn item in System.Enum.GetValues(typeof(ExportColumn)).Cast<ExportColumn>().OrderBy(x => ExportColumnItem.GetColumnName(x)).ToList())
            {
                SelectedColumns.Add(new ExportColumnItem(item, true));
            }

            // The setting lists columns to leave out, so null or empty leaves every column ticked.
            string columnSettings = _userSettings.ExportColumnSettings;
            if (!string.IsNullOrEmpty(columnSettings))
            {
                foreach (string column in columnSettings.Split(','))
                {
                    // Convert.ToInt32 throws FormatException on a non-numeric or empty token, such
                    // as one left by a trailing comma; a number that matches no column is skipped.
                    ExportColumnItem item = SelectedColumns.FirstOrDefault(x => (int)x.Column == System.Convert.ToInt32(column));
                    if (item != null)
                    {
                        item.IsSelected = false;
                    }
                }
            }
        }

        public override bool SaveData(object window)
        {
            if (SelectedColumns.Any(f => f.IsSelected))
            {
                // For example, if the columns with codes 2 and 5 are unticked, the setting becomes
                // "2,5"; with every column ticked it becomes "", which the constructor reads as
                // nothing excluded.
                string deselectedColumns = string.Join(",", SelectedColumns.Where(f => !f.IsSelected).Select(x => (int)x.Column));
                _userSettings.ExportColumnSettings = deselectedColumns;
                return true;
            }
            else
            {
                // When no column is ticked, nothing is written and false is returned.
                System.Windows.MessageBox.Show("Please select at least one column!", "No column selected", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
                return false;
            }
        }
    }
}
