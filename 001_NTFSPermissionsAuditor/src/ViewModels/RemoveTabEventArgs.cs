using System;

namespace NTFSPermissionsAuditor.ViewModels
{
    /// <summary>
    /// Raised by MainViewModel when a tab closes, so that MainWindow removes its menu entry.
    /// </summary>
    public class RemoveTabEventArgs : EventArgs
    {
        public int ActionViewModelId { get; set; }
    }
}
