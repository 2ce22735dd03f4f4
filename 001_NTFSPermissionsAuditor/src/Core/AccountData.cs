/*
 * Represents one Windows security principal, identified by its SID, and stores it in SQLite per
 * report. LookupAccountSid resolves the SID through the Win32 API into name, domain and type. Save
 * inserts the row and keeps the generated Id. SaveMembers then writes group membership as a
 * comma-separated list of member Ids, so members must be saved first. LoadAsync reads the rows
 * back into a shared Cache keyed by SID string and links the member lists in a second pass.
 * Equality follows the SID, sorting follows DisplayName, and observable properties notify
 * bindings.
 */
using System.Data.SQLite;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Principal;
using System.ComponentModel.DataAnnotations.Schema;
using CommunityToolkit.Mvvm.ComponentModel;
using NTFSPermissionsAuditor.Utils;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Enums;
using Microsoft.Extensions.DependencyInjection;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.Core
{
    public partial class AccountData : ObservableObject, IComparable<AccountData>
    {
        /// <summary>
        /// Row key: Save sets it from LastInsertRowId and LoadAsync reads it back. SaveMembers
        /// skips an account whose Id is -1 and leaves such accounts out of other accounts' member
        /// lists.
        /// </summary>
        [ObservableProperty] private int id;
        private List<SecurityIdentifier> _groupSIDs = new List<SecurityIdentifier>();
        private SecurityIdentifier sid;
        private bool groupMembersNotLoaded;
        private List<AccountData> groupMembers = new List<AccountData>();
        public readonly object accountStateLock = new object();
        [ObservableProperty] private string sidValue;
        [ObservableProperty] private string? displayName;
        [ObservableProperty] private string? domainNameNetBIOS;
        [ObservableProperty] private string? domainNameDNS;
        [ObservableProperty] private string? description;
        [ObservableProperty] private string? accountName;
        [ObservableProperty] private string? manager;
        [ObservableProperty] private string? department;
        [ObservableProperty] private string? jobTitle;
        [ObservableProperty] private bool disabled;
        [ObservableProperty] private int type;
        private ObservableCollection<FolderLight> childFolders;
        private bool justCreated = true;
        /// <summary>
        /// Volatile and without change notification, so reads on any thread see the latest write
        /// but bindings are not told of changes.
        /// </summary>
        private volatile bool _processed;
        [ObservableProperty] private bool noGroupMembers;
        [ObservableProperty] private string? email;
        [ObservableProperty] public bool cannotFindSIDDetails;

        public int ReportId { get; set; }
        public string? GroupMembersString { get; set; }

        [NotMapped]
        public SecurityIdentifier Sid { get => sid; set => SetProperty(ref sid, value); }

        [NotMapped]
        public bool GroupMembersNotLoaded { get => groupMembersNotLoaded; set => SetProperty(ref groupMembersNotLoaded, value); }

        public bool ShowIsGroupEmpty
        {
            get
            {
                // Resolves the settings service from App.ServiceProvider on every read, so
                // GetRequiredService throws unless UserSettingsHelper is registered there.
                return Type == AccountType.Group && App.ServiceProvider.GetRequiredService<UserSettingsHelper>().GetGroupEmptyStatusCached;
            }
        }

        public bool IsAccountType => Type == AccountType.User || Type == AccountType.Computer;
        public string TypeString
        {
            get
            {
                switch (Type)
                {
                    case AccountType.User:
                        return "User";

                    case AccountType.Group:
                        return "Group";

                    case AccountType.Computer:
                        return "Computer";

                    case AccountType.Other:
                        return "Other";

                    default:
                        return "Unknown";
                }
            }
        }

        [NotMapped]
        public List<SecurityIdentifier> GroupSIDs
        {
            get => _groupSIDs;
            set => SetProperty(ref _groupSIDs, value);
        }

        [NotMapped]
        public List<AccountData> GroupMembers
        {
            get => groupMembers;
            set => SetProperty(ref groupMembers, value);
        }

        public string Name { get => DisplayName; }

        [NotMapped]
        public ObservableCollection<FolderLight> ChildFolders { get => childFolders; set => SetProperty(ref childFolders, value); }

        [NotMapped]
        public bool Processed
        {
            get => _processed;
            set => _processed = value;
        }

        [NotMapped]
        public bool JustCreated { get => justCreated; set => SetProperty(ref justCreated, value); }

        public AccountData()
        {
            // ChildFolders is created in each constructor because Cache.ClearCache calls Clear on
            // it for every cached account.
            ChildFolders = new ObservableCollection<FolderLight>();
        }


        /// <summary>
        /// A null sid leaves Sid null and SidValue empty; Equals then falls back to reference
        /// identity and LookupAccountSid throws.
        /// </summary>
        public AccountData(SecurityIdentifier sid) : this()
        {
            this.Sid = sid;
            this.SidValue = sid != null ? sid.Value : String.Empty;
        }

        /// <summary>
        /// Takes raw column values in the order LoadAsync passes them. Convert.ToString turns null
        /// or DBNull into an empty string, while DBNull in the Id, type or flag columns makes the
        /// other conversions throw.
        /// </summary>
        public AccountData(object id, object sid, object displayName, object domainName, object description, object accountName, object type, object groupMembersList, object department, object jobTitle, object manager, object lookupFailed, object disabled, object domainNameDNS, object email, object noGroupMembers)
        {
            this.Id = Convert.ToInt32(id);
            this.SidValue = Convert.ToString(sid);

            // An empty SID column leaves Sid null rather than passing an empty string to
            // SecurityIdentifier.
            if (!string.IsNullOrEmpty(this.SidValue))
            {
                this.Sid = new SecurityIdentifier(this.SidValue);
            }
            this.DisplayName = Convert.ToString(displayName);
            this.DomainNameNetBIOS = Convert.ToString(domainName);
            this.DomainNameDNS = Convert.ToString(domainNameDNS);
            this.Email = Convert.ToString(email);
            this.Description = Convert.ToString(description);
            this.AccountName = Convert.ToString(accountName);
            this.Type = Convert.ToInt32(type);
            this.GroupMembersString = Convert.ToString(groupMembersList);
            this.Department = Convert.ToString(department);
            this.JobTitle = Convert.ToString(jobTitle);
            this.Manager = Convert.ToString(manager);
            this.CannotFindSIDDetails = Convert.ToBoolean(lookupFailed);
            this.Disabled = Convert.ToBoolean(disabled);
            this.NoGroupMembers = Convert.ToBoolean(noGroupMembers);
            ChildFolders = new ObservableCollection<FolderLight>();
        }

        /// <summary>
        /// Resolves Sid against shareServer and fills Type, DomainNameNetBIOS, AccountName and
        /// DisplayName. On failure both names hold the SID string, Type is Unknown and
        /// CannotFindSIDDetails is set, so the return value is simply !CannotFindSIDDetails.
        /// </summary>
        public bool LookupAccountSid(string shareServer)
        {
            if (Sid == null)
            {
                throw new ArgumentException("No SID specified", nameof(sid));
            }

            // Both buffers start at the StringBuilder default capacity. A longer name makes the
            // first call fail, and the call writes the required sizes back into cchName and
            // cchReferencedDomainName.
            StringBuilder lpName = new StringBuilder();
            UInt32 cchName = (UInt32)lpName.Capacity;
            StringBuilder ReferencedDomainName = new StringBuilder();
            UInt32 cchReferencedDomainName = (UInt32)ReferencedDomainName.Capacity;
            WindowsAPI.SID_NAME_USE sidUse;
            byte[] bytes = new byte[Sid.BinaryLength];
            Sid.GetBinaryForm(bytes, 0);

            Int32 err = 0;

            // A server name containing this suffix is replaced by null, so the lookup runs on the
            // local computer instead.
            if (!string.IsNullOrEmpty(shareServer) && shareServer.Contains("file.core.windows.net"))
            {
                shareServer = null;
            }

            if (!WindowsAPI.LookupAccountSidW(shareServer, bytes, lpName, ref cchName, ReferencedDomainName, ref cchReferencedDomainName, out sidUse))
            {
                err = Marshal.GetLastWin32Error();
                // The code treats 122 as the too-small-buffer case: it grows both buffers to the
                // returned sizes and calls once more. If that retry fails, err stays nonzero and
                // the fallback branch runs without logging.
                if (err == 122)
                {
                    lpName.EnsureCapacity((Int32)cchName);
                    ReferencedDomainName.EnsureCapacity((Int32)cchReferencedDomainName);
                    err = 0;
                    if (!WindowsAPI.LookupAccountSidW(shareServer, bytes, lpName, ref cchName, ReferencedDomainName, ref cchReferencedDomainName, out sidUse))
                    {
                        err = Marshal.GetLastWin32Error();
                    }
                }
                else
                {
                    GlobalLogger.LogError(new System.ComponentModel.Win32Exception(err), "LookupAccountSidW failed with error! SID - " + Sid.ToString() + ". Code: . Server:" + shareServer + ";" + err.ToString());
                }
            }
            if (err == 0)
            {
                String accountName = Sid.Value;
                String domainName = String.Empty;

                int type = AccountType.Unknown;
                accountName = lpName.ToString();
                domainName = ReferencedDomainName.ToString();
                // Users and computers keep their own kinds. Groups, aliases and well-known groups
                // all map to Group, and any other kind becomes Unknown.
                switch (sidUse)
                {
                    case WindowsAPI.SID_NAME_USE.SidTypeUser:
                        type = AccountType.User;
                        break;
                    case WindowsAPI.SID_NAME_USE.SidTypeComputer:
                        type = AccountType.Computer;
                        break;
                    case WindowsAPI.SID_NAME_USE.SidTypeGroup:
                    case WindowsAPI.SID_NAME_USE.SidTypeAlias:
                    case WindowsAPI.SID_NAME_USE.SidTypeWellKnownGroup:
                        type = AccountType.Group;
                        break;
                    default:
                        type = AccountType.Unknown;
                        break;
                }

                Type = type;
                // With a domain, AccountName takes the form domain\name, for example "DOM" and
                // "svc" give "DOM\svc". Without a domain it is the bare name.
                if (!String.IsNullOrEmpty(domainName))
                {
                    DomainNameNetBIOS = domainName;
                    AccountName = domainName + "\\" + accountName;
                }
                else
                {
                    AccountName = accountName;
                }

                // DisplayName keeps only the second backslash-separated segment, so "DOM\svc"
                // gives "svc".
                if (AccountName.Contains("\\"))
                {
                    DisplayName = AccountName.Split('\\')[1];
                }
                else
                {
                    DisplayName = AccountName;
                }


                CannotFindSIDDetails = false;
            }else
            {
                AccountName = Sid.Value;
                DisplayName = AccountName;
                Type = AccountType.Unknown;
                CannotFindSIDDetails = true;
            }

            return !CannotFindSIDDetails;
        }

        /// <summary>
        /// Accounts are equal when their SIDs match, and an account without a SID equals only
        /// itself. GetHashCode uses the same rule, so equal accounts hash alike in sets and
        /// dictionaries.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If the passed object is null, return False
            AccountData temp = obj as AccountData;

            if (temp == null)
            {
                return false;
            }

            return Sid != null ? Sid.Equals(temp.Sid) : ReferenceEquals(this, temp);
        }

        /// <summary>
        /// Compares by DisplayName, ignoring case under the invariant culture. String.Compare
        /// places a null name first, and other must not be null.
        /// </summary>
        public int CompareTo(AccountData other)
        {
            return String.Compare(DisplayName, other.DisplayName, StringComparison.InvariantCultureIgnoreCase);
        }

        public override int GetHashCode()
        {
            return Sid != null ? Sid.GetHashCode() : base.GetHashCode();
        }




        /// <summary>
        /// Inserts this account under reportID inside the caller's transaction and stores the new
        /// row key in Id. GroupMembersString is not written here; SaveMembers fills it later.
        /// </summary>
        public void Save(SQLiteConnection dbConn, SQLiteTransaction transaction, int reportID)
        {
            try
            {
                SQLiteParameter[] param = new SQLiteParameter[]
                {
                    new SQLiteParameter("@ReportId", reportID),
                    new SQLiteParameter("@SidValue", SidValue),
                    new SQLiteParameter("@DisplayName", DisplayName),
                    new SQLiteParameter("@DomainNameNetBIOS", DomainNameNetBIOS),
                    new SQLiteParameter("@DomainNameDNS", DomainNameDNS),
                    new SQLiteParameter("@Description", Description),
                    new SQLiteParameter("@AccountName", AccountName),
                    new SQLiteParameter("@Type", Type),
                    new SQLiteParameter("@Department", Department),
                    new SQLiteParameter("@JobTitle", JobTitle),
                    new SQLiteParameter("@Manager", Manager),
                    new SQLiteParameter("@CannotFindSIDDetails", CannotFindSIDDetails),
                    new SQLiteParameter("@Email", Email),
                    new SQLiteParameter("@NoGroupMembers", NoGroupMembers),
                    new SQLiteParameter("@Disabled", Disabled)
                };
                String cmdText = "INSERT INTO AccountData (ReportId, SidValue, DisplayName, DomainNameNetBIOS, DomainNameDNS, AccountName, Type, Department, JobTitle, Manager, CannotFindSIDDetails, Email, NoGroupMembers, Disabled, Description) VALUES (@ReportId, @SidValue, @DisplayName, @DomainNameNetBIOS, @DomainNameDNS, @AccountName, @Type, @Department, @JobTitle, @Manager, @CannotFindSIDDetails, @Email, @NoGroupMembers, @Disabled, @Description)";

                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(cmdText, dbConn, transaction))
                    {
                        cmd.Parameters.AddRange(param);
                        cmd.ExecuteNonQuery();

                        Id = (int)dbConn.LastInsertRowId;
                    }
                }
                catch (Exception)
                {
                    throw;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Builds GroupMembersString from the Ids of GroupMembers. A member's Id is set by its own
        /// Save, so members must be saved before this runs.
        /// </summary>
        public void SaveMembers(SQLiteConnection dbConn, SQLiteTransaction transaction, int reportID, int parentAccountDataId = -10)
        {
            if (Id == -1)
            {
                return;
            }

            string cmdText = "";
            try
            {
                List<string> ids = new List<string>();
                // Members with Id -1 are left out, so members with Ids 5, -1 and 9 are stored as
                // "5,9".
                foreach(var account in GroupMembers)
                {
                    if (account.Id != -1)
                    {
                        ids.Add(account.Id.ToString());
                    }
                }

                // With no usable Ids no update runs, and the column keeps whatever the row already
                // holds.
                if (ids.Count > 0)
                {
                    SQLiteParameter[] param = new SQLiteParameter[]
                    {
                        new SQLiteParameter("@Id", Id),
                        new SQLiteParameter("@GroupMembersString", String.Join(',', ids.ToArray()))
                    };
                    cmdText = "UPDATE AccountData SET GroupMembersString = @GroupMembersString WHERE Id = @Id";

                    try
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(cmdText, dbConn, transaction))
                        {
                            cmd.Parameters.AddRange(param);
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }

                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads every account of reportID into the cache in two passes. The first pass fills
        /// AccountDataCache keyed by SidValue and maps each row Id to that key. The second pass
        /// turns GroupMembersString into GroupMembers references. It waits until all rows are read
        /// because a member's row can come after its group's row.
        /// </summary>
        public static async Task LoadAsync(SQLiteConnection dbConn, SQLiteTransaction transaction, int reportID, Cache cache)
        {
            var cmdText = @"
        SELECT Id, ReportId, SidValue, DisplayName, DomainNameNetBIOS, GroupMembersString, 
               DomainNameDNS, AccountName, Type, Department, JobTitle, Manager, 
               CannotFindSIDDetails, Email, NoGroupMembers, Disabled, Description 
        FROM AccountData WHERE ReportId = @reportID";

            try
            {
                using (var command = new SQLiteCommand(cmdText, dbConn, transaction))
                {
                    command.Parameters.AddWithValue("@reportID", reportID);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            var account = new AccountData(
                                reader["Id"], reader["SidValue"], reader["DisplayName"], reader["DomainNameNetBIOS"],
                                reader["Description"], reader["AccountName"], reader["Type"], reader["GroupMembersString"],
                                reader["Department"], reader["JobTitle"], reader["Manager"], reader["CannotFindSIDDetails"],
                                reader["Disabled"], reader["DomainNameDNS"], reader["Email"], reader["NoGroupMembers"]);

                            // A row whose SidValue is already cached is dropped and its Id is not
                            // mapped. AccountDataIDMapping is a plain Dictionary, so Add throws if
                            // that Id was already mapped.
                            if (cache.AccountDataCache.TryAdd(account.SidValue, account))
                            {
                                cache.AccountDataIDMapping.Add(account.Id, account.SidValue);
                            }
                        }
                    }
                }

                foreach (var account in cache.AccountDataCache.Values)
                {
                    if (!string.IsNullOrEmpty(account.GroupMembersString))
                    {
                        // Every entry must parse as an integer, or int.Parse throws. Ids with no
                        // mapping or no cached account are skipped, so "5,9" with only 5 known
                        // adds one member.
                        foreach (var memberID in account.GroupMembersString.Split(",", StringSplitOptions.RemoveEmptyEntries))
                        {
                            if (cache.AccountDataIDMapping.TryGetValue(int.Parse(memberID), out string? accountValue) &&
                                !string.IsNullOrEmpty(accountValue) &&
                                cache.AccountDataCache.TryGetValue(accountValue, out AccountData? tempAccount))
                            {
                                account.GroupMembers.Add(tempAccount);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The generated Type setter calls this hook. ShowIsGroupEmpty and IsAccountType are
        /// computed from Type, so bindings to them are refreshed too.
        /// </summary>
        partial void OnTypeChanged(int value)
        {
            OnPropertyChanged(nameof(ShowIsGroupEmpty));
            OnPropertyChanged(nameof(IsAccountType));
        }
    }
}
