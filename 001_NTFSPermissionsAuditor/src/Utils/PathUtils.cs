/*
 * Works out whether a path points to a network share and which server hosts it. GetShareServer
 * handles three cases: paths on the system drive give null, UNC paths are parsed directly, and
 * paths on a mapped network drive are first turned into their UNC form. GetServerName then takes
 * the first segment of the UNC path as the server.
 */
using System.IO;

namespace NTFSPermissionsAuditor.Utils
{
    public class PathUtils
    {
        private static readonly string separator = Path.DirectorySeparatorChar.ToString();
        private static readonly string shareSeparator = string.Format("{0}{0}", separator);
        /// <summary>
        /// The drive letter of the system folder's root, such as "C" for a root of C:\. It is null
        /// when the root is empty.
        /// </summary>
        private static readonly string RootDrive = GetRootPathDrive();

        static string GetRootPathDrive()
        {
            string windowsPath = Environment.GetFolderPath(Environment.SpecialFolder.System);
            string root = Path.GetPathRoot(windowsPath);
            if (root.Length > 0)
            {
                return root.Substring(0, 1);
            }
            return null;
        }

        /// <summary>
        /// Appends the separator only when it is missing: "C:\data" becomes "C:\data\", and an
        /// already terminated path comes back unchanged.
        /// </summary>
        public static string AddSeparators(string path)
        {
            if (!path.EndsWith(separator))
            {
                path += separator;
            }
            return path;
        }

        public static string GetServerName(string uncPath)
        {
            if (!String.IsNullOrEmpty(uncPath))
            {
                // Splits on the separator character and drops empty pieces, so "\\srv\share\dir"
                // gives "srv".
                return uncPath.Split(shareSeparator.ToCharArray(), StringSplitOptions.RemoveEmptyEntries)[0];
            }
            return null;
        }

        public static bool IsUNCPath(string path)
        {
            return path.StartsWith(shareSeparator);
        }

        /// <summary>
        /// uncPath is only written for UNC and mapped-network paths and is otherwise left as
        /// passed. Null, empty, system-drive and other local-drive paths return null. The first
        /// character is compared case-sensitively against RootDrive.
        /// </summary>
        public static string GetShareServer(string fullPath, ref string uncPath)
        {
            string server = null;

            if (!String.IsNullOrEmpty(fullPath))
            {
                //local
                string diskLetter = fullPath.Substring(0, 1);
                if (diskLetter != RootDrive)
                {
                    //unc path
                    if (IsUNCPath(fullPath))
                    {
                        uncPath = fullPath;
                        server = GetServerName(uncPath);
                    }
                    else
                    {
                        //mapped drive
                        var dr = new DriveInfo(diskLetter);
                        if (dr.DriveType == DriveType.Network)
                        {
                            uncPath = WindowsAPI.GetRemoteConnectionName(fullPath[0]);
                            // If no connection name comes back, server stays null.
                            if (!string.IsNullOrEmpty(uncPath))
                            {
                                server = GetServerName(uncPath);
                            }
                        }
                    }

                }
            }
            return server;
        }
    }
}
