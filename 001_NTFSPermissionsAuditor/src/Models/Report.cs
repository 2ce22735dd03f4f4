namespace NTFSPermissionsAuditor.Models
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel.DataAnnotations.Schema;
    using System.Data.SQLite;
    using System.Globalization;
    using System.Linq;

    using CommunityToolkit.Mvvm.ComponentModel;

    using NTFSPermissionsAuditor.Core;
    using NTFSPermissionsAuditor.Utils;

    /// <summary>
    /// Class for storing report. Contains id in DB and FolderTree and PrincipalTree of a particular report
    /// </summary>
    public class Report : ObservableObject
    {
        /// <summary>
        /// Text format of DateTime values in the database (the format EF Core SQLite writes and reads)
        /// </summary>
        public const string DB_DATETIME_FORMAT = "yyyy-MM-dd HH:mm:ss.FFFFFFF";

        /// <summary>
        /// Cache of accounts, domain controllers and credentials used while this report is built or loaded
        /// </summary>
        public Cache _cache;

        // streaming save state: one connection; the rows go in short transactions (pieces) that a timer commits
        // once a second, so the program's other writers wait for a piece at most
        private readonly object streamingLock = new object();
        private SQLiteConnection streamingConn;
        private SQLiteTransaction streamingTransaction;
        private System.Threading.Timer streamingTimer;

        /// <summary>
        /// Initializes a new instance of the Report class.
        /// </summary>
        /// <remarks>
        /// Main constructor for IT
        /// </remarks>
        public Report()
        {
            this.FolderTree = new ObservableCollection<Folder>();
            this.PrincipalTree = new ObservableRangeCollection<AccountData>();
            this.State = ReportState.Ready;
            this._cache = new Cache();
        }

        /// <summary>
        /// Contains possible report states
        /// </summary>
        public enum ReportState
        {
            Ready,
            Running,
            Cancelling,
            Cancelled,
            Failed,
            Done,
            Saving
        }

        /// <summary>
        /// Gets or sets report id in database
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets ObservableCollection of root folders, collection itself contains folders
        /// </summary>
        [NotMapped]
        public ObservableCollection<Folder> FolderTree { get; set; }

        /// <summary>
        /// Gets or sets data about all principals found within this report
        /// </summary>
        [NotMapped]
        public ObservableRangeCollection<AccountData> PrincipalTree { get; set; }

        /// <summary>
        /// Gets or sets report state
        /// </summary>
        public ReportState State { get; set; }

        /// <summary>
        /// Gets or sets the time the report was created
        /// </summary>
        public DateTime ReportCreated { get; set; }

        /// <summary>
        /// Same value as ReportCreated
        /// </summary>
        [NotMapped]
        public DateTime ReportCreatedDT { get => ReportCreated; set => ReportCreated = value; }

        /// <summary>
        /// Gets or sets profile ID to which this report belongs
        /// </summary>
        public int ProfileId { get; set; }

        private Profile profile;

        public Profile Profile { get => profile; set => SetProperty(ref profile, value); }

        /// <summary>
        /// Gets or sets whether this report processed nested group members
        /// </summary>
        public bool GetNestedGroupMembers { get; set; }

        /// <summary>
        /// Starts saving the report: inserts the report row and keeps the connection open, so the folders
        /// can be written as they are audited (PersistFolderStreaming), committed once a second and at the end (FinishStreamingSave).
        /// </summary>
        /// <param name="dbLocation">Connection string of the database, empty for the application database</param>
        public void BeginStreamingSave(string dbLocation)
        {
            lock (streamingLock)
            {
                if (string.IsNullOrEmpty(dbLocation))
                {
                    dbLocation = ApplicationDbLocation();
                }

                if (this.Profile != null)
                {
                    this.ProfileId = this.Profile.Id;
                    this.GetNestedGroupMembers = this.Profile.GetNestedGroupMembers;
                }
                this.ReportCreated = DateTime.Now;

                SQLiteConnection conn = new SQLiteConnection(dbLocation);
                try
                {
                    conn.BusyTimeout = 30000; // waits for another writer's short write instead of failing
                    conn.Open();
                    SQLiteTransaction transaction = conn.BeginTransaction();

                    SQLiteParameter[] parameters = {
                        new SQLiteParameter("@ProfileId", this.ProfileId),
                        new SQLiteParameter("@State", (int)this.State),
                        new SQLiteParameter("@ReportCreated", ToDbDateTime(this.ReportCreated)),
                        new SQLiteParameter("@GetNestedGroupMembers", this.GetNestedGroupMembers ? 1 : 0)
                    };

                    using (SQLiteCommand insertCommand = new SQLiteCommand("INSERT INTO Reports (ProfileId, State, ReportCreated, GetNestedGroupMembers) VALUES (@ProfileId, @State, @ReportCreated, @GetNestedGroupMembers)", conn, transaction))
                    {
                        insertCommand.Parameters.AddRange(parameters);
                        insertCommand.ExecuteNonQuery();

                        this.Id = (int)conn.LastInsertRowId;
                    }

                    streamingConn = conn;
                    streamingTransaction = transaction;
                    streamingTimer = new System.Threading.Timer(_ => CommitStreamingPiece(), null, 1000, 1000);
                }
                catch
                {
                    conn.Dispose();
                    this.Id = 0;
                    throw;
                }
            }
        }

        /// <summary>
        /// Writes one audited folder with its permissions (and the accounts they use) in the open save.
        /// Called from parallel workers.
        /// </summary>
        /// <param name="folder">Folder to save; its Id is set</param>
        /// <param name="parentFolderId">Id of the parent folder, 0 or less for a root folder</param>
        public void PersistFolderStreaming(Folder folder, int parentFolderId)
        {
            lock (streamingLock)
            {
                StartStreamingPiece();

                // accounts must be saved before the permissions which point to them
                foreach (var permission in folder.FolderPermissions)
                {
                    if (permission.AccountData.Id <= 0)
                    {
                        permission.AccountData.Save(streamingConn, streamingTransaction, this.Id);
                    }
                }
                foreach (var sharePermission in folder.SharedPermissions)
                {
                    if (sharePermission.AccountData.Id <= 0)
                    {
                        sharePermission.AccountData.Save(streamingConn, streamingTransaction, this.Id);
                    }
                }

                SQLiteParameter[] folderCommandParameters = new SQLiteParameter[] {
                    new SQLiteParameter("@ReportId", this.Id),
                    new SQLiteParameter("@Name", folder.Name),
                    new SQLiteParameter("@Path", folder.Path),
                    new SQLiteParameter("@Modified", folder.Modified.HasValue ? ToDbDateTime(folder.Modified.Value) : (object)DBNull.Value),
                    new SQLiteParameter("@Owner", folder.Owner),
                    new SQLiteParameter("@OwnerEmail", (object)folder.OwnerEmail ?? DBNull.Value),
                    new SQLiteParameter("@Inherited", folder.Inherited ? 1 : 0),
                    new SQLiteParameter("@Type", (int)folder.Type),
                    new SQLiteParameter("@Depth", folder.Depth),
                    new SQLiteParameter("@ParentFolderID", parentFolderId > 0 ? parentFolderId : (object)DBNull.Value)};

                using (SQLiteCommand command = new SQLiteCommand("INSERT INTO Folders (ReportId, Name, Path, Modified, Owner, OwnerEmail, Inherited, Type, Depth, ParentFolderID) " +
                                                                 "VALUES (@ReportId, @Name, @Path, @Modified, @Owner, @OwnerEmail, @Inherited, @Type, @Depth, @ParentFolderID)", streamingConn, streamingTransaction))
                {
                    command.Parameters.AddRange(folderCommandParameters);
                    command.ExecuteNonQuery();
                    folder.Id = (int)streamingConn.LastInsertRowId;
                }
                folder.ReportId = this.Id;
                folder.ParentFolderId = parentFolderId > 0 ? parentFolderId : null;

                //save all permissions
                foreach (var permission in folder.FolderPermissions)
                {
                    permission.Save(streamingConn, streamingTransaction, this.Id, folder.Id);
                }

                //save share permissions
                foreach (var sharePermission in folder.SharedPermissions)
                {
                    SQLiteParameter[] p = {
                        new SQLiteParameter("@FolderId", folder.Id),
                        new SQLiteParameter("@ReportId", this.Id),
                        new SQLiteParameter("@AccountDataId", sharePermission.AccountData.Id),
                        new SQLiteParameter("@AccessLevel", (int)sharePermission.AccessLevel),
                        new SQLiteParameter("@Allow", sharePermission.Allow ? 1 : 0)
                    };
                    using (SQLiteCommand command = new SQLiteCommand("INSERT INTO SharePermissions (FolderId, ReportId, AccountDataId, AccessLevel, Allow) VALUES (@FolderId, @ReportId, @AccountDataId, @AccessLevel, @Allow)", streamingConn, streamingTransaction))
                    {
                        command.Parameters.AddRange(p);
                        command.ExecuteNonQuery();
                        sharePermission.Id = (int)streamingConn.LastInsertRowId;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the state of an already saved folder
        /// </summary>
        public void UpdateFolderTypeStreaming(int folderId, Folder.FolderType type)
        {
            lock (streamingLock)
            {
                StartStreamingPiece();

                using (SQLiteCommand command = new SQLiteCommand("UPDATE Folders SET Type = @Type WHERE Id = @Id", streamingConn, streamingTransaction))
                {
                    command.Parameters.AddWithValue("@Type", (int)type);
                    command.Parameters.AddWithValue("@Id", folderId);
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Saves the remaining accounts and the group memberships, sets the report state and commits the save
        /// </summary>
        public void FinishStreamingSave(ReportState state)
        {
            lock (streamingLock)
            {
                StartStreamingPiece();

                // insert principal tree data (that means accounts found within this report and not saved with a folder)
                foreach (AccountData accountDataItem in this._cache.AccountDataCache.Values)
                {
                    if (accountDataItem.Id <= 0)
                    {
                        accountDataItem.Save(streamingConn, streamingTransaction, this.Id);
                    }
                }

                // save account data group members
                foreach (AccountData accountDataItem in this._cache.AccountDataCache.Values)
                {
                    accountDataItem.SaveMembers(streamingConn, streamingTransaction, this.Id, -10);
                }

                using (SQLiteCommand command = new SQLiteCommand("UPDATE Reports SET State = @State WHERE Id = @Id", streamingConn, streamingTransaction))
                {
                    command.Parameters.AddWithValue("@State", (int)state);
                    command.Parameters.AddWithValue("@Id", this.Id);
                    command.ExecuteNonQuery();
                }

                streamingTransaction.Commit();
                this.State = state;
                CloseStreaming();
            }
        }

        /// <summary>
        /// Rolls back the open piece and deletes what the committed ones wrote, so no part of the report stays in the database.
        /// Does nothing when no save is open.
        /// </summary>
        public void AbortStreamingSave()
        {
            lock (streamingLock)
            {
                if (streamingConn == null)
                {
                    return;
                }

                try
                {
                    streamingTransaction?.Rollback();

                    // the committed pieces: this report's rows, and its accounts that nothing else uses
                    using (SQLiteTransaction transaction = streamingConn.BeginTransaction())
                    using (SQLiteCommand command = new SQLiteCommand(streamingConn))
                    {
                        command.Transaction = transaction;
                        command.Parameters.AddWithValue("@reportId", this.Id);
                        foreach (string commandText in new[] {
                            "DELETE FROM Permission WHERE ReportId = @reportId",
                            "DELETE FROM SharePermissions WHERE ReportId = @reportId",
                            "DELETE FROM Folders WHERE ReportId = @reportId",
                            "DELETE FROM AccountData WHERE ReportId = @reportId AND NOT EXISTS (SELECT 1 FROM Permission WHERE AccountDataId = AccountData.Id) " +
                            "AND NOT EXISTS (SELECT 1 FROM SharePermissions WHERE AccountDataId = AccountData.Id)",
                            "DELETE FROM Reports WHERE Id = @reportId" })
                        {
                            command.CommandText = commandText;
                            command.ExecuteNonQuery();
                        }
                        transaction.Commit();
                    }
                }
                finally
                {
                    CloseStreaming();
                    this.Id = 0;
                }
            }
        }

        // The window program's database; App is looked up only when no location is given
        private static string ApplicationDbLocation() => App.DbLocation;

        // Begins a piece at the first write after a commit
        private void StartStreamingPiece()
        {
            if (streamingConn == null)
            {
                throw new InvalidOperationException("Streaming save is not started.");
            }
            streamingTransaction ??= streamingConn.BeginTransaction();
        }

        // The timer's commit; when it fails (the database stays busy) the piece stays open for the next one
        private void CommitStreamingPiece()
        {
            lock (streamingLock)
            {
                try
                {
                    streamingTransaction?.Commit();
                    streamingTransaction?.Dispose();
                    streamingTransaction = null;
                }
                catch (SQLiteException)
                {
                }
            }
        }

        private void CloseStreaming()
        {
            streamingTimer?.Dispose();
            streamingTimer = null;
            streamingTransaction?.Dispose();
            streamingTransaction = null;
            streamingConn?.Dispose();
            streamingConn = null;
        }

        private static string ToDbDateTime(DateTime value)
        {
            return value.ToString(DB_DATETIME_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Loads report from database
        /// </summary>
        /// <param name="reportId">report id</param>
        /// <param name="dbLocation">Connection string of the database</param>
        /// <returns>a report object</returns>
        public static async System.Threading.Tasks.Task<Report> LoadAsync(int reportId, string dbLocation)
        {
            Report result = new Report();
            result.Id = reportId;

            // load report state, created
            // load principal tree
            // load folder tree

            using (SQLiteConnection conn = new SQLiteConnection(dbLocation))
            {
                await conn.OpenAsync();

                using (SQLiteTransaction transaction = conn.BeginTransaction())
                {
                    using (SQLiteCommand command = new SQLiteCommand("SELECT ProfileId, State, ReportCreated, GetNestedGroupMembers FROM Reports WHERE Id = @Id", conn, transaction))
                    {
                        command.Parameters.AddWithValue("@Id", reportId);
                        using (var dataReader = await command.ExecuteReaderAsync())
                        {
                            if (await dataReader.ReadAsync())
                            {
                                DateTime timestamp;
                                if (DateTime.TryParseExact(System.Convert.ToString(dataReader["ReportCreated"], CultureInfo.InvariantCulture), DB_DATETIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                                {
                                    result.ReportCreated = timestamp;
                                }

                                result.ProfileId = System.Convert.ToInt32(dataReader["ProfileId"]);
                                result.State = (Report.ReportState)System.Convert.ToInt32(dataReader["State"]);
                                result.GetNestedGroupMembers = System.Convert.ToBoolean(dataReader["GetNestedGroupMembers"]);
                            }
                        }
                    }

                    await AccountData.LoadAsync(conn, transaction, result.Id, result._cache);

                    Dictionary<int, Folder> folders = new Dictionary<int, Folder>();
                    using (SQLiteCommand command = new SQLiteCommand("SELECT Id, Name, Path, Modified, Owner, OwnerEmail, Inherited, Type, Depth, ParentFolderID FROM Folders WHERE ReportId = @ReportId ORDER BY Id", conn, transaction))
                    {
                        command.Parameters.AddWithValue("@ReportId", reportId);
                        using (var dataReader = await command.ExecuteReaderAsync())
                        {
                            while (await dataReader.ReadAsync())
                            {
                                Folder folder = new Folder(
                                                            dataReader["Id"],
                                                            dataReader["Name"],
                                                            dataReader["Path"],
                                                            dataReader["Modified"],
                                                            dataReader["Owner"],
                                                            dataReader["Inherited"],
                                                            dataReader["Type"],
                                                            dataReader["Depth"],
                                                            dataReader["ParentFolderID"],
                                                            dataReader["OwnerEmail"] as string);
                                folder.ReportId = reportId;
                                folders.Add(folder.Id, folder);
                            }
                        }
                    }

                    //get permissions
                    Dictionary<int, ObservableRangeCollection<Permission>> permissions = await Permission.LoadAsync(conn, transaction, reportId, result.GetNestedGroupMembers, result._cache);

                    //get share permissions
                    using (SQLiteCommand command = new SQLiteCommand("SELECT Id, FolderId, AccountDataId, AccessLevel, Allow FROM SharePermissions WHERE ReportId = @ReportId ORDER BY Id", conn, transaction))
                    {
                        command.Parameters.AddWithValue("@ReportId", reportId);
                        using (var dataReader = await command.ExecuteReaderAsync())
                        {
                            while (await dataReader.ReadAsync())
                            {
                                if (folders.TryGetValue(System.Convert.ToInt32(dataReader["FolderId"]), out Folder shareFolder))
                                {
                                    shareFolder.SharedPermissions.Add(new SharePermission(dataReader["Id"], dataReader["AccountDataId"], dataReader["AccessLevel"], dataReader["Allow"], result._cache));
                                }
                            }
                        }
                    }

                    //loop through all the folders
                    var comparer = new Folder.FolderNodeComparer();
                    foreach (Folder folder in folders.Values)
                    {
                        if (permissions.TryGetValue(folder.Id, out ObservableRangeCollection<Permission> folderPermissions))
                        {
                            folder.FolderPermissions = folderPermissions;
                        }

                        //determine the parent
                        if (folder.ParentFolderId.HasValue && folders.TryGetValue(folder.ParentFolderId.Value, out Folder parentFolder))
                        {
                            folder.ParentFolder = parentFolder;

                            parentFolder.ChildFolders.InsertSorted(folder, comparer);
                        }
                        else
                        {
                            result.FolderTree.InsertSorted(folder, comparer);
                        }
                    }
                    permissions.Clear();
                    folders.Clear();

                    transaction.Commit();
                }
            }

            return result;
        }

        /// <summary>
        /// Releases all memory used by this object
        /// </summary>
        public void Cleanup()
        {
            foreach (Folder folder in this.FolderTree)
            {
                folder.Cleanup();
            }
            this.FolderTree.Clear();
            this.PrincipalTree.Clear();
        }
    }
}
