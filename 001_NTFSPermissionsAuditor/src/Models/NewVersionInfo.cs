using System.Collections.Generic;
using System.Linq;

namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// A newer version of the program, shown in the update dialog
    /// </summary>
    public class NewVersionInfo
    {
        public NewVersionInfo(string version, IEnumerable<string> changelog)
        {
            Version = version;
            Changelog = changelog.ToList();
        }

        public string Version { get; set; }

        /// <summary>
        /// Changes of the version, one line each
        /// </summary>
        public List<string> Changelog { get; set; }
    }
}
