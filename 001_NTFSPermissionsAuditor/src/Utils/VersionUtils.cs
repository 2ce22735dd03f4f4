using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace NTFSPermissionsAuditor.Utils
{

    /// <summary>
    /// Utility class for version-related operations.
    /// </summary>
    public static class VersionUtils
    {
        /// <summary>
        /// Gets the file version of the current version of the application.
        /// </summary>
        public static string GetCurrentVersionNumber()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
        }

        /// <summary>
        /// Gets the build date of the application.
        /// </summary>
        public static DateTime GetApplicationBuildDate()
        {
            return new (2026, 8, 3);
        }


        /// <summary>
        /// Gets the file version information of the current version of the application.
        /// </summary>
        /// <returns> The file version information of the running application </returns>

        public static FileVersionInfo GetCurrentVersionInfo()
        {
            return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
        }


        /// <summary>
        /// Gets the local app data folder for the current user, creating it if it doesn't exist.
        /// </summary>
        public static string GetLocalAppDataFolder()
        {
            string appDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), @"SyveRio\NTFSPermissionsAuditor");
            System.IO.Directory.CreateDirectory(appDataFolder);
            return appDataFolder;
        }


        public static string SendRequest(string version, string userId, bool isPro)
        {
            // App name is fixed for every copy of this application:
            string appName = "NTFSPA2024";

            const string url = "https://versions.example/get_version.php";

            using (var client = new WebClient())
            {
                var data = new NameValueCollection()
                {
                    { "app", appName },
                    { "version", version },
                    { "user", userId },
                    { "isPro", isPro ? "1" : "0" }
                };

                var response = client.UploadValues(url, data);
                string responseInString = Encoding.UTF8.GetString(response);
                return responseInString;
            }
        }
    }
}
