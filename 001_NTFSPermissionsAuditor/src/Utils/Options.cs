/*
 * Exposes application settings as static properties backed by string and DWORD values under
 * HKEY_CURRENT_USER at REG_PATH. Each getter reads the registry on every access through ReadValue,
 * and each setter writes through WriteValue, so nothing is cached and a read sees the latest
 * write. ReadValue yields an empty string when the key or value is absent, and the typed getters
 * turn that into defaults. Registry errors are logged and rethrown as ApplicationException.
 * GetEmailSettings gathers the SMTP properties into one EmailHelper.EmailSettings object.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace NTFSPermissionsAuditor.Utils
{
    public class Options
    {
        /// <summary>Gets or sets the SMTP server name.</summary>
        public static string SMTPServer
        {
            get
            {
                return ReadValue(SMTP_SERVER_NAME);
            }

            set
            {
                WriteValue(SMTP_SERVER_NAME, value);
            }
        }

        /// <summary>Gets or sets the SMTP port.</summary>
        public static string SMTPServerPort
        {
            get
            {
                // The port is kept as text; GetEmailSettings parses it into a number.
                return ReadValue(SMTP_SERVER_PORT);
            }

            set
            {
                WriteValue(SMTP_SERVER_PORT, value);
            }
        }

        /// <summary>Gets or sets the sender email address.</summary>
        public static string SMTPEmailFrom
        {
            get
            {
                return ReadValue(SMTP_EMAIL_FROM);
            }

            set
            {
                WriteValue(SMTP_EMAIL_FROM, value);
            }
        }

        /// <summary>Gets or sets a value indicating whether smtp uses ssl.</summary>
        public static bool SMTPServerUseSSL
        {
            get
            {
                // The flag is stored as DWORD 1 or 0, which GetValue returns as an int; its
                // ToString gives "1" for true, and a missing value reads as false.
                string str = Options.ReadValue(SMTP_SERVER_SSL);
                if (string.IsNullOrEmpty(str))
                    return false;
                return str == "1";
            }

            set
            {
                Options.WriteValue(SMTP_SERVER_SSL, value ? 1 : 0);
            }
        }

        /// <summary>
        /// Check if email settings are valid
        /// </summary>
        /// <returns></returns>
        public static bool HaveValidEmailSettings()
        {
            // Only server, port and sender are required; user name and password may be empty.
            return !string.IsNullOrEmpty(SMTPServer) && !string.IsNullOrEmpty(SMTPServerPort) && !string.IsNullOrEmpty(SMTPEmailFrom);
        }

        /// <summary>Gets or sets the username string.</summary>
        public static string SMTPUserName
        {
            get
            {
                return ReadValue(SMTP_USER_NAME);
            }

            set
            {
                WriteValue(SMTP_USER_NAME, value);
            }
        }

        /// <summary>Gets or sets the password string.</summary>
        public static string SMTPUserPass
        {
            get
            {
                // Crypto.Decrypt runs only on a non-empty stored value, so an unset password reads
                // as an empty string.
                string str = ReadValue(SMTP_USER_PASS);
                if (!string.IsNullOrEmpty(str))
                    str = Crypto.Decrypt(str);
                return str;
            }

            set
            {
                // The value passes through Crypto.Encrypt before it is written, so the registry
                // holds the encrypted form.
                WriteValue(SMTP_USER_PASS, Crypto.Encrypt(value));
            }
        }

        public static EmailHelper.EmailSettings GetEmailSettings()
        {
            EmailHelper.EmailSettings emailSettings = new EmailHelper.EmailSettings();

            try
            {
                emailSettings.SMTPAddress = SMTPServer;
                // If the port is empty or not a number, int.Parse throws here after SMTPAddress is
                // set. The catch logs it, and the returned object keeps default values for every
                // field after this one.
                emailSettings.Port = int.Parse(SMTPServerPort);
                emailSettings.SSL = SMTPServerUseSSL;
                emailSettings.Username = SMTPUserName;
                emailSettings.Password = SMTPUserPass;
                emailSettings.FromEmail = SMTPEmailFrom;
            }
            catch (Exception ex)
            {
                Logger.WriteLog("Unexpected error while reading email settings.", ex);
            }

            return emailSettings;
        }

        public static bool GetGroupEmptyStatus
        {
            get
            {
                string str = ReadValue(GROUP_EMPTY_STATUS);
                if (string.IsNullOrEmpty(str))
                    return false;
                // Stored as "True" or "False" by bool.ToString, which bool.Parse reads back; an
                // unset value means false.
                return bool.Parse(str);
            }

            set
            {
                WriteValue(GROUP_EMPTY_STATUS, value.ToString());
            }
        }

        public static string ColumnSettings
        {
            get
            {
                return ReadValue(COLUMN_SETTINGS);
            }

            set
            {
                WriteValue(COLUMN_SETTINGS, value);
            }
        }

        /// <summary>Gets a value indicating whether this instance is first start.</summary>
        public static bool IsFirstStart
        {
            // True while no product key has been stored.
            get { return string.IsNullOrEmpty(ReadValue(PRODUCT_KEY)); }
        }

        public static string ProductKey
        {
            get
            {
                string str = ReadValue(PRODUCT_KEY);
                if (!string.IsNullOrEmpty(str))
                    str = Crypto.Decrypt(str);
                return str;
            }
            set
            {
                WriteValue(PRODUCT_KEY, Crypto.Encrypt(value));
            }
        }

        public static string UserID
        {
            get
            {
                string user_id = ReadValue(USER_ID);
                if (string.IsNullOrEmpty(user_id))
                {
                    // Generated on the first read as 32 hex digits without hyphens and written
                    // back, so later reads return the same id.
                    user_id = Guid.NewGuid().ToString("N");
                    WriteValue(USER_ID, user_id);
                }
                return user_id;
            }
        }

        /// <summary>Gets or sets a value indicating whether autosave reports is enabled.</summary>
        public static bool AutoSaveReports
        {
            get
            {
                string str = ReadValue(AUTO_SAVE);
                if (string.IsNullOrEmpty(str))
                    return true;
                return bool.Parse(str);
            }

            set
            {
                WriteValue(AUTO_SAVE, value.ToString());
            }
        }

        public static int LastUsedProfile
        {
            get
            {
                string str = ReadValue(LAST_PROFILE_ID);
                if (string.IsNullOrEmpty(str))
                    return -1;
                return int.Parse(str);
            }

            set
            {
                // Written as a DWORD; ReadValue returns it as text through ToString, so int.Parse
                // gets its decimal digits.
                WriteValue(LAST_PROFILE_ID, value);
            }
        }
        const string LAST_PROFILE_ID = "LastUsedProfileID";
        const string AUTO_SAVE = "AutosaveReports";
        const string GROUP_EMPTY_STATUS = "AlwaysGetGroupEmptyStatus";
        const string USER_ID = "UniqueID";
        const string PRODUCT_KEY = "ProductKey";
        const string COLUMN_SETTINGS = "ExportColumnSettings";
        const string SMTP_SERVER_NAME = "SMTPServerName";
        const string SMTP_SERVER_PORT = "SMTPServerPort";
        const string SMTP_SERVER_SSL = "SMTPUseSSL";
        const string SMTP_EMAIL_FROM = "SMTPEmailFrom";
        const string SMTP_USER_NAME = "SMTPUserName";
        const string SMTP_USER_PASS = "SMTPUserPass";

        public const string REG_PATH = @"Software\SyveRio\NTFSPermissionsAuditor";

        /// <summary>
        /// Strings are stored as REG_SZ and ints as REG_DWORD.
        /// </summary>
        private static void WriteValue(string ValueName, string Value)
        {
            WriteValue(ValueName, Value, RegistryValueKind.String);
        }
        private static void WriteValue(string ValueName, int Value)
        {
            WriteValue(ValueName, Value, RegistryValueKind.DWord);
        }

        private static string ReadValue(string ValueName)
        {
            RegistryKey adminKey = null;
            string Output = string.Empty;

            try
            {
                adminKey = Registry.CurrentUser.OpenSubKey(Options.REG_PATH);
                if (adminKey != null)
                {
                    // A missing key or value leaves Output empty, which callers treat as unset.
                    if (adminKey.GetValueNames().Contains(ValueName))
                        Output = adminKey.GetValue(ValueName, string.Empty).ToString();
                }
            }
            catch (System.Exception ex)
            {
                ex.Log("Error reading " + ValueName + " setting from registry");
                // The failure is wrapped with the setting name, and the original exception is kept
                // as InnerException.
                throw new System.ApplicationException("Error reading " + ValueName + " setting from registry.", ex);
            }
            finally
            {
                if (adminKey != null)
                    adminKey.Close();
            }

            return Output;
        }

        private static void WriteValue(string ValueName, object Value, RegistryValueKind RegType)
        {
            RegistryKey adminKey = null;

            try
            {
                // CreateSubKey opens the key for writing and creates it on first use.
                adminKey = Registry.CurrentUser.CreateSubKey(Options.REG_PATH);
                adminKey.SetValue(ValueName, Value, RegType);
            }
            catch (System.Exception ex)
            {
                ex.Log("Error writing to registry");
                throw new System.ApplicationException("Error writing to registry.", ex);
            }
            finally
            {
                if (adminKey != null)
                    adminKey.Close();
            }
        }
    }
}
