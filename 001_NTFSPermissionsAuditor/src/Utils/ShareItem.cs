/*
 * Describes one network share on a server and builds its UNC path and a display label from the
 * server name, share name and description.
 */
using System;

namespace NTFSPermissionsAuditor.Utils
{
    public class ShareItem
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Path
        {
            get
            {
                // Backslashes are removed from ServerName, so both "\\srv" and "srv" give
                // \\srv\Name. A null ServerName throws.
                return string.Format(@"\\{0}\{1}", ServerName.Replace("\\", string.Empty), Name);
            }
        }

        public string DisplayName
        {
            get
            {
                // Builds the same path as Path, with the description appended in parentheses and
                // no space before it.
                return  string.Format(@"\\{0}\{1}", ServerName.Replace("\\", string.Empty), Name) + "(" + Description + ")";
            }
        }

        public string ServerName { get; set; }


        public ShareItem(string serverName, string shareName, string shareDescription)
        {
            this.Name = shareName;
            this.Description = shareDescription;
            this.ServerName = serverName;
            this.IsSelected = false;
        }

        public bool IsSelected { get; set; }

    
    }
}
