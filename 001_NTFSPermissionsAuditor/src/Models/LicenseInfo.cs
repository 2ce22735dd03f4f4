/*
 * Holds license state as plain settable properties with no validation, so nothing keeps Mode,
 * HaveLicenseData and LicenseEndDate consistent with each other.
 */
using System;

namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// License state read from the stored license key
    /// </summary>
    public class LicenseInfo
    {
        public enum LicenseMode { Free, Trial, Pro, Expired }

        public LicenseMode Mode { get; set; }
        public bool HaveLicenseData { get; set; }
        /// <summary>
        /// Defaults to DateTime.MinValue when never assigned.
        /// </summary>
        public DateTime LicenseEndDate { get; set; }
        public bool IsLegacy { get; set; }
        public bool IsBundle { get; set; }
        public string Email { get; set; }
        public string Company { get; set; }
        public string OrderNumber { get; set; }
        public string License { get; set; }
    }
}
