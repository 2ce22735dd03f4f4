// Stand-in for Ookii.Dialogs.Wpf (not served): the two dialogs this program uses, over WPF's own
// Microsoft.Win32.OpenFolderDialog and OpenFileDialog.
namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; } = "";
        public string Description { get; set; } = "";
        public bool UseDescriptionForTitle { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = SelectedPath };
            if (UseDescriptionForTitle) dialog.Title = Description;
            bool? result = dialog.ShowDialog();
            if (result == true) SelectedPath = dialog.FolderName;
            return result;
        }
    }

    public class VistaOpenFileDialog
    {
        public string Filter { get; set; } = "";
        public string FileName { get; set; } = "";

        public bool? ShowDialog()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = Filter, FileName = FileName };
            bool? result = dialog.ShowDialog();
            if (result == true) FileName = dialog.FileName;
            return result;
        }
    }
}
