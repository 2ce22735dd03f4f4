/*
 * Wraps the Win32 calls the audit needs: enabling backup or restore privilege in the process
 * token, resolving SIDs to account names, finding a domain controller, enumerating shares with
 * their security descriptors, and opening or closing authenticated UNC connections or reading a
 * drive letter's mapping. Native buffers returned by the netapi calls are freed with
 * NetApiBufferFree once their content has been copied into managed objects. Failures surface in
 * two ways: the privilege helper throws Win32Exception, while the connection helpers return null
 * on success and the system's error text otherwise.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using NTFSPermissionsAuditor.Enums;

namespace NTFSPermissionsAuditor.Utils
{
    /// <summary>
    /// Windows calls used by the audit: privileges, account lookup, shares, remote connections
    /// and domain controller lookup.
    /// </summary>
    public static class WindowsAPI
    {
        #region Privileges

        /// <summary>
        /// Chooses the privilege EnablePrivilege turns on: SE_BACKUP_NAME maps to
        /// SeBackupPrivilege, and any other value maps to SeRestorePrivilege.
        /// </summary>
        public enum SecurityEntity
        {
            SE_BACKUP_NAME,
            SE_RESTORE_NAME
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LUID
        {
            public uint LowPart;
            public int HighPart;
        }

        /// <summary>
        /// Laid out like the native TOKEN_PRIVILEGES with room for exactly one LUID and attributes
        /// pair, which is why EnablePrivilege sets PrivilegeCount to 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public LUID Luid;
            public uint Attributes;
        }

        private const uint TOKEN_QUERY = 0x0008;
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x0020;
        private const uint SE_PRIVILEGE_ENABLED = 0x0002;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string systemName, string name, out LUID luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr tokenHandle, bool disableAllPrivileges, ref TOKEN_PRIVILEGES newState, uint bufferLength, IntPtr previousState, IntPtr returnLength);

        /// <summary>
        /// Enables the privilege in the token of the current process. Throws Win32Exception when
        /// it cannot be enabled (e.g. the account does not hold it).
        /// </summary>
        public static void EnablePrivilege(SecurityEntity securityEntity)
        {
            string privilegeName = securityEntity == SecurityEntity.SE_BACKUP_NAME ? "SeBackupPrivilege" : "SeRestorePrivilege";

            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out IntPtr token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                if (!LookupPrivilegeValue(null, privilegeName, out LUID luid))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                var privileges = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = SE_PRIVILEGE_ENABLED };
                // A buffer length of 0 and null pointers mean the previous privilege state is not
                // returned.
                if (!AdjustTokenPrivileges(token, false, ref privileges, 0, IntPtr.Zero, IntPtr.Zero))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // AdjustTokenPrivileges reports success even when the token does not hold the
                // privilege. Only the last error, ERROR_NOT_ALL_ASSIGNED, tells the two cases
                // apart, so it has to be read right after the call.
                int error = Marshal.GetLastWin32Error();
                if (error == ERROR_NOT_ALL_ASSIGNED)
                    throw new Win32Exception(error, privilegeName + " is not held by the current account.");
            }
            finally
            {
                // Runs on every outcome once the token is open. A failure in OpenProcessToken
                // throws before the try block, when there is no handle to close.
                CloseHandle(token);
            }
        }

        #endregion

        #region Accounts

        /// <summary>
        /// Numbered from 1 in the native order, so SidTypeGroup is 2, SidTypeComputer is 9 and
        /// SidTypeLabel is 10. LookupAccountSidW returns one of these through peUse.
        /// </summary>
        public enum SID_NAME_USE
        {
            SidTypeUser = 1,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer,
            SidTypeLabel
        }

        /// <summary>
        /// Account kinds as stored in AccountData.Type.
        /// </summary>
        public static class SidType
        {
            /// <summary>
            /// These take their values from the program's AccountType, not from the SID_NAME_USE
            /// numbering.
            /// </summary>
            public const int SidTypeUser = AccountType.User;
            public const int SidTypeGroup = AccountType.Group;
            public const int SidTypeComputer = AccountType.Computer;
        }

        /// <summary>
        /// sAMAccountType values of Active Directory objects.
        /// </summary>
        public enum ACCOUNT_TYPE
        {
            SAM_MACHINE_ACCOUNT = 0x30000001
        }

        /// <summary>
        /// Both buffer sizes are counted in characters and passed by reference. When a buffer is
        /// too small, the call fails and writes back the size it needs.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool LookupAccountSidW(string lpSystemName, byte[] Sid, StringBuilder lpName, ref uint cchName, StringBuilder ReferencedDomainName, ref uint cchReferencedDomainName, out SID_NAME_USE peUse);

        #endregion

        #region Domain controller

        private const uint DS_RETURN_DNS_NAME = 0x40000000;
        private const uint DS_RETURN_FLAT_NAME = 0x80000000;

        /// <summary>
        /// DsGetDcName result. Flags is not the DS flags: the program keeps its own bind state in
        /// it (0 = not probed yet), so GetDomainControllerFromDomainName returns it as 0.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public class DOMAIN_CONTROLLER_INFO
        {
            public string DomainControllerName;
            public string DomainControllerAddress;
            public uint DomainControllerAddressType;
            public Guid DomainGuid;
            public string DomainName;
            public string DnsForestName;
            public uint Flags;
            public string DcSiteName;
            public string ClientSiteName;
        }

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int DsGetDcName(string computerName, string domainName, IntPtr domainGuid, string siteName, uint flags, out IntPtr domainControllerInfo);

        /// <summary>
        /// Finds a domain controller of the domain, as seen from computerName (empty = this
        /// computer). DomainName comes back as DNS name or NetBIOS (flat) name. Null when none is found.
        /// </summary>
        public static DOMAIN_CONTROLLER_INFO GetDomainControllerFromDomainName(string domainName, string computerName, bool returnDnsName)
        {
            // Starts at zero so the finally block frees only a buffer that DsGetDcName actually
            // returned.
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // An empty computerName is passed as null, the API's value for the local computer.
                // The flag chooses whether DomainName comes back in DNS form or in flat form.
                int result = DsGetDcName(string.IsNullOrEmpty(computerName) ? null : computerName, domainName, IntPtr.Zero, null,
                    returnDnsName ? DS_RETURN_DNS_NAME : DS_RETURN_FLAT_NAME, out buffer);
                // Any nonzero status, including no domain controller found, gives null.
                if (result != 0)
                    return null;

                // PtrToStructure copies every string into managed memory, so the returned object
                // stays valid after the finally block frees the native buffer.
                var info = Marshal.PtrToStructure<DOMAIN_CONTROLLER_INFO>(buffer);
                info.Flags = 0;
                return info;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                    NetApiBufferFree(buffer);
            }
        }

        #endregion

        #region Shares

        /// <summary>
        /// Managed layout of one level 1 record as NetShareEnum returns it: the share name, its
        /// type bits and its remark.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_1
        {
            public string shi1_netname;
            public uint shi1_type;
            public string shi1_remark;
        }

        /// <summary>
        /// Level 502 adds the local path and a pointer to the share's security descriptor. That
        /// pointer points into the same native buffer, so it is only usable until NetApiBufferFree
        /// releases it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHARE_INFO_502
        {
            public string shi502_netname;
            public uint shi502_type;
            public string shi502_remark;
            public int shi502_permissions;
            public int shi502_max_uses;
            public int shi502_current_uses;
            public string shi502_path;
            public string shi502_passwd;
            public int shi502_reserved;
            public IntPtr shi502_security_descriptor;
        }

        /// <summary>
        /// Fills bufPtr with entriesRead records laid out back to back. resumeHandle lets a caller
        /// continue an enumeration that could not return everything at once, and the buffer has to
        /// be freed with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareEnum(StringBuilder serverName, int level, ref IntPtr bufPtr, uint prefMaxLen, ref int entriesRead, ref int totalEntries, ref int resumeHandle);

        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetShareGetInfo(string serverName, string netName, int level, out IntPtr bufPtr);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr buffer);

        /// <summary>
        /// Gives the byte size of the descriptor, for example to copy shi502_security_descriptor
        /// into a managed array before the share buffer is freed.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern uint GetSecurityDescriptorLength(IntPtr securityDescriptor);

        #endregion

        #region Remote connections

        private const int RESOURCETYPE_ANY = 0;
        private const int ERROR_MORE_DATA = 234;

        /// <summary>
        /// Declared as a class rather than a struct, so the marshaller hands it to
        /// WNetAddConnection2 as a pointer to the native record.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Connects to the UNC path with the given credentials (no drive letter).
        /// Returns null on success, otherwise the error text.
        /// </summary>
        public static string ConnectToRemote(string remoteUNC, string username, string password)
        {
            var netResource = new NETRESOURCE { dwType = RESOURCETYPE_ANY, lpRemoteName = remoteUNC };
            // The native argument order puts the password before the user name. Flags 0 means the
            // connection is not remembered for later logons.
            int result = WNetAddConnection2(netResource, password, username, 0);
            // Win32Exception(code).Message supplies the system's text for the error code.
            return result == 0 ? null : new Win32Exception(result).Message;
        }

        /// <summary>
        /// Closes the connection made by ConnectToRemote. Returns null on success, otherwise the error text.
        /// </summary>
        public static string DisconnectRemote(string remoteUNC)
        {
            // force set to true closes the connection even when files on it are still open.
            int result = WNetCancelConnection2(remoteUNC, 0, true);
            return result == 0 ? null : new Win32Exception(result).Message;
        }

        /// <summary>
        /// UNC path a network drive letter is mapped to, or null.
        /// </summary>
        public static string GetRemoteConnectionName(char driveLetter)
        {
            string localName = driveLetter + ":";
            // Starts with 260 characters. On ERROR_MORE_DATA, the API writes the needed length
            // into length, the builder grows to it, and the call is repeated once.
            int length = 260;
            var remoteName = new StringBuilder(length);
            int result = WNetGetConnection(localName, remoteName, ref length);
            if (result == ERROR_MORE_DATA)
            {
                remoteName.EnsureCapacity(length);
                result = WNetGetConnection(localName, remoteName, ref length);
            }
            // For example, drive 'Z' is queried as "Z:". Any failure, such as a letter that is not
            // a network connection, returns null.
            return result == 0 ? remoteName.ToString() : null;
        }

        #endregion
    }
}
