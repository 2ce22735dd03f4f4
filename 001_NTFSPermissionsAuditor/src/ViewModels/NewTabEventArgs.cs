using System;
using System.Windows.Controls;

namespace NTFSPermissionsAuditor.ViewModels
{
    /// <summary>
    /// Raised by MainViewModel when a tab opens. MainWindow builds the menu entry and hands its
    /// caption back in MenuText.
    /// </summary>
    public class NewTabEventArgs : EventArgs
    {
        public int ViewModelId { get; set; }
        public string TabName { get; set; } = string.Empty;
        public ButtonTypes ButtonType { get; set; }
        public TextBlock? MenuText { get; set; }
    }
}
