using System;

namespace NTFSPermissionsAuditor.ViewModels
{
    /// <summary>
    /// Raised before a Pro feature runs. The handler sets CanContinue; it stays false when no one
    /// answers.
    /// </summary>
    public class ProOnlyEventArgs : EventArgs
    {
        public string ProOnlyMessage { get; set; } = string.Empty;
        public bool CanContinue { get; set; }
    }
}
