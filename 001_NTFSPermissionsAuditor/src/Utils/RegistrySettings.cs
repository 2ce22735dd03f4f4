/*
 * Persists default-user settings as values under a fixed subkey of HKEY_LOCAL_MACHINE. Each
 * property pairs a value name with typed read and write helpers. The flag is stored as a DWORD of
 * 1 or 0 and the username as a string; the password is also a string but passes through Crypto on
 * the way in and out. The shared helpers open and close the key on every call and turn any
 * registry failure into a logged ApplicationException.
 */
using Microsoft.Win32;

namespace NTFSPermissionsAuditor.Utils
{
    public class RegistrySettings
    {
        private static string HAVE_DEFAULT_USER = "UseDefaultUser";
        public static bool HaveDefaultUserLocalMachine
        {
            get
            {
                // The DWORD is read back through ToString, so a stored 1 gives "1" and true. A
                // missing value gives an empty string and false, and any other number gives false.
                string val = ReadValueLocalMachine(HAVE_DEFAULT_USER);
                if(string.IsNullOrEmpty(val))
                    return false;
                else
                    return val=="1"?true:false;
            }
            set { WriteValueLocalMachine(HAVE_DEFAULT_USER, value==true?1:0); }
        }

        private static string DEFAULT_USERNAME = "DefaultUsername";
        public static string DefaultUsernameLocalMachine
        {
            get { return ReadValueLocalMachine(DEFAULT_USERNAME); }
            set { WriteValueLocalMachine(DEFAULT_USERNAME, value); }
        }

        private static string DEFAULT_PASSWORD = "DefaultPassword";
        public static string DefaultPasswordLocalMachine
        {
            get
            {
                var encPass = ReadValueLocalMachine(DEFAULT_PASSWORD);
                // Decrypt only runs on a non-empty value, so a missing password comes back as an
                // empty string.
                if (!string.IsNullOrEmpty(encPass))
                {
                    encPass = Crypto.Decrypt(encPass);
                }
                return encPass;
            }
            set { WriteValueLocalMachine(DEFAULT_PASSWORD, Crypto.Encrypt(value)); }
        }

        public const string REG_PATH = "Software\\SyveRio\\NTFSPermissionsAuditor";

        /// <summary>
        /// Returns an empty string when the subkey or the value does not exist. The key is opened
        /// read-only, which is enough for reading.
        /// </summary>
        static string ReadValueLocalMachine(string ValueName)
        {

            RegistryKey reg = null;
            string val = string.Empty;
            try
            {
                reg = Registry.LocalMachine.OpenSubKey(REG_PATH);

                if (reg != null && reg.GetValueNames().Contains(ValueName))
                {
                    val = reg.GetValue(ValueName, string.Empty).ToString();
                }
            }
            catch (Exception ex)
            {
                GlobalLogger.LogError(ex, "Error reading " + ValueName +" setting from registry");
                throw new ApplicationException("Error reading " + ValueName +" setting from registry.", ex);
            }
            finally
            {
                if (reg != null)
                    reg.Close();
            }
           

            return val;
        }

        static void WriteValueLocalMachine(string ValueName, string Value)
        {
            WriteValueLocalMachine(ValueName, Value, RegistryValueKind.String);
        }

        static void WriteValueLocalMachine(string ValueName, int Value)
        {
            WriteValueLocalMachine(ValueName, Value, RegistryValueKind.DWord);
        }

        /// <summary>
        /// The overloads above send strings here as REG_SZ and ints as REG_DWORD, and the flag's
        /// reader relies on that.
        /// </summary>
        static void WriteValueLocalMachine(string ValueName, object Value, RegistryValueKind RegType)
        {
            RegistryKey reg = null;
            try
            {
                // CreateSubKey opens the subkey for writing and creates it first if needed, so the
                // first write also sets up the key.
                reg = Registry.LocalMachine.CreateSubKey(REG_PATH);
            

                reg.SetValue(ValueName, Value, RegType);
            }
            catch (Exception ex)
            {
                // Failures, such as lacking write access to HKEY_LOCAL_MACHINE, are logged and
                // rethrown wrapped, so setters do not fail silently.
                GlobalLogger.LogError(ex, "Error writing to registry");
                throw new ApplicationException("Error writing to registry.", ex);
            }
            finally
            {
                if (reg != null)
                    reg.Close();
            }
        }
    }
}
