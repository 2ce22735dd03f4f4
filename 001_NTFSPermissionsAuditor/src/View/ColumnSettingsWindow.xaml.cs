/*
 * Lets the user choose which export columns are included. It starts with every ExportColumn value
 * checked, then unchecks those listed in Options.ColumnSettings. The setting holds the unselected
 * columns as a comma-separated list of their integer values, so an enum member not in the list
 * shows up checked. Save writes that list back and closes with DialogResult true, but only while
 * at least one column stays checked.
 */
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Utils;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Syncfusion.Windows.Shared;

namespace NTFSPermissionsAuditor.View
{
    /// <summary>
    /// Interaction logic for ColumnSettingsWindow.xaml
    /// </summary>
    public partial class ColumnSettingsWindow : Window
    {
        public ObservableCollection<ExportColumnItem> SelectedColumns { get; set; }

        public ICommand SaveCommand { get; set; }
        public ICommand SelectAllCommand { get; set; }
        public ICommand DeselectAllCommand { get; set; }

        public ColumnSettingsWindow()
        {
            this.InitializeComponent();
            SkinStorage.SetVisualStyle(this, "Metro");
            this.DataContext = this;

            this.SaveCommand = new GalaSoft.MvvmLight.Command.RelayCommand(() => { Save(); });
            this.SelectAllCommand = new GalaSoft.MvvmLight.Command.RelayCommand(SelectAll);
            this.DeselectAllCommand = new GalaSoft.MvvmLight.Command.RelayCommand(DeselectAll);

            SelectedColumns = new ObservableCollection<ExportColumnItem>();

            // Items are sorted by display name, so the list order does not follow the enum's
            // numeric order.
            foreach (var col in Enum.GetValues(typeof(ExportColumn)).Cast<ExportColumn>()
                .OrderBy(x => ExportColumnItem.GetColumnName(x)).ToList())
            {
                this.SelectedColumns.Add(new ExportColumnItem(col, true));
            }

            if (!string.IsNullOrEmpty(Options.ColumnSettings))
            {
                var columns = Options.ColumnSettings.Split(',');
                foreach (var column in columns)
                {
                    // Each entry is parsed as an integer and cast to ExportColumn, and a value
                    // that matches no item is skipped; for example a setting of "3,7" unchecks the
                    // items whose Column is 3 and 7.
                    var deselctedColumn = this.SelectedColumns.FirstOrDefault(
                        x => x.Column == ((ExportColumn)Convert.ToInt32(column)));

                    if (deselctedColumn != null)
                    {
                        deselctedColumn.IsSelected = false;
                    }
                }
            }
        }

        private void DeselectAll()
        {
            foreach (var item in this.SelectedColumns)
            {
                item.IsSelected = false;
            }
        }

        private void SelectAll()
        {
            foreach (var item in this.SelectedColumns)
            {
                item.IsSelected = true;
            }
        }

        private void Save()
        {
            // With nothing checked the saved list would hide every column, so the dialog stays
            // open and warns instead.
            if (this.SelectedColumns.Any(f => f.IsSelected))
            {
                //Append the unselected columns
                Options.ColumnSettings = String.Join(",",
                    this.SelectedColumns.Where(f => !f.IsSelected).Select(x => (int)x.Column));
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                MessageBox.Show("Please select at least one column!", "No column selected",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
