namespace NTFSPermissionsAuditor.Model
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data.SQLite;
    using System.Globalization;
    using System.Linq;
    using System.Windows;

    using CommonServiceLocator;

    using GalaSoft.MvvmLight;

    using NTFSPermissionsAuditor.Core;
    using NTFSPermissionsAuditor.Properties;
    using NTFSPermissionsAuditor.Utils;

    /// <summary>
    /// Class for storing report. Contains id in DB and FolderTree and PrincipalTree of a particular report
    /// </summary>
    public class Report : ObservableObject
    {
        /// <summary>
        /// DB Table name
        /// </summary>
        public static readonly string TABLE_NAME = "REPORTS";
        
        /// <summary>
        /// Initializes a new instance of the Report class.
        /// </summary>
        /// <remarks>
        /// Main constructor for IT
        /// </remarks>
        public Report()
        {
            this.ID = -1;
            this.FolderTree = new ObservableCollection<Folder>();
            this.PrincipalTree = new ObservableRangeCollection<AccountData>();
            this.State = ReportState.Ready;
        }

        /// <summary>
        /// Initializes a new instance of the Report class.
        /// </summary>
        /// <remarks>
        /// constructor from sql
        /// </remarks>
        /// <param name="id">Report ID</param>
        /// <param name="created">Time report was created</param>
        /// <param name="state">State of a report</param>
        /// <param name="profileID">ID of a profile to which this report belongs</param>
        /// <param name="getNestedMembers">Whether report processed nested group members</param>
        public Report(object id, object created, object state, object profileID, object getNestedMembers)
        {
            this.ID = System.Convert.ToInt32(id);

            DateTime timestamp = DateTime.Now;
            if (DateTime.TryParseExact(System.Convert.ToString(created), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
            {
                this.ReportCreated = timestamp;
            }

            this.State = (Report.ReportState)System.Convert.ToInt32(state);
            this.ProfileID = System.Convert.ToInt32(profileID);

            if (getNestedMembers != null && getNestedMembers != DBNull.Value)
            {
                this.GetNestedGroupMembers = System.Convert.ToBoolean(getNestedMembers);
            }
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
        public int ID { get; set; }

        /// <summary>
        /// Gets or sets ObservableCollection of root folders, collection itself contains folders
        /// </summary>
        public ObservableCollection<Folder> FolderTree { get; set; }

        /// <summary>
        /// Gets or sets data about all principals found within this report
        /// </summary>
        public ObservableRangeCollection<AccountData> PrincipalTree { get; set; }

        /// <summary>
        /// Gets or sets report state
        /// </summary>
        public ReportState State { get; set; }

        /// <summary>
        /// Gets or sets converts sql timestamp to DateTime object
        /// </summary>
        public DateTime ReportCreated { get; set; }

        /// <summary>
        /// Gets or sets profile ID to which this report belongs
        /// </summary>
        public int ProfileID { get; set; }

        /// <summary>
        /// Gets or sets whether this report processed nested group members
        /// </summary>
        public bool GetNestedGroupMembers { get; set; }
        
        /// <summary>
        /// Save report to database (Save in a transation because it otherwise takes ages to do it this way)
        /// </summary>
        /// <param name="profileID">Profile ID to which this report belongs</param>
        public void Save(int profileID)
        {            
            this.ReportCreated = DateTime.Now;
            SQLiteParameter[] parameters = { 
                new SQLiteParameter("@CREATED", this.ReportCreated.ToString("yyyyMMddHHmmss")), 
                new SQLiteParameter("@PROFILE_ID", profileID),
                new SQLiteParameter("@STATE", this.State),
                new SQLiteParameter("@PROCESS_NESTED_MEMBERS", this.GetNestedGroupMembers)
            };

            string insertReportSql = "INSERT INTO " + TABLE_NAME + " (CREATED, PROFILE_ID, STATE, PROCESS_NESTED_MEMBERS) VALUES (@CREATED, @PROFILE_ID, @STATE, @PROCESS_NESTED_MEMBERS)";

            using (SQLiteConnection conn = new SQLiteConnection(DBHelper.GetConnectionString()))
            {
                conn.Open();

                SQLiteTransaction transaction = null;
                transaction = conn.BeginTransaction();

                try
                {
                    // insert report and extract its id
                    using (SQLiteCommand insertCommand = new SQLiteCommand(insertReportSql, conn, transaction))
                    {
                        insertCommand.Parameters.AddRange(parameters);
                        insertCommand.ExecuteNonQuery();

                        this.ID = (int)conn.LastInsertRowId;
                    }

                    // insert principal tree data (that means accounts found within this report and cache them)
                    foreach (AccountData accountDataItem in ServiceLocator.Current.GetInstance<Cache>().AccountDataCache.Values)
                    {
                        accountDataItem.Save(conn, transaction, this.ID);
                    }

                    // save account data group members
                    foreach (AccountData accountDataItem in ServiceLocator.Current.GetInstance<Cache>().AccountDataCache.Values)
                    {
                        accountDataItem.SaveMembers(conn, transaction, this.ID, -10);
                    }

                    // insert folder tree (recursive insert)
                    foreach (Folder folderItem in this.FolderTree)
                    {
                        folderItem.Save(conn, transaction, this.ID, -10);
                    }                    

                    transaction.Commit();

                    conn.Close();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw ExceptionHelperLog.Log(ex, "Problems while saving report. SQL: " + insertReportSql);
                }
            }
        }

        /// <summary>
        /// Loads report from database
        /// </summary>
        /// <param name="reportID">report id</param>
        /// <returns>a report object</returns>
        public static Report Load(int reportID)
        {
            //Clearing the cache before done, as report is complete new instance (using a complete cache from previous reports would lead to high memory usage)
            ServiceLocator.Current.GetInstance<Cache>().ClearCache();

            Report result = new Report();
            result.ID = reportID;

            // load report state, created
            // load principal tree
            // load folder tree

            string loadReportSql = "select CREATED, STATE, PROCESS_NESTED_MEMBERS from " + TABLE_NAME + " where ID = " + reportID;

            using (SQLiteConnection conn = new SQLiteConnection(DBHelper.GetConnectionString()))
            {
                conn.Open();

                SQLiteTransaction transaction = null;
                transaction = conn.BeginTransaction();

                try
                {
                    using (SQLiteCommand command = new SQLiteCommand(loadReportSql, conn, transaction))
                    {
                        using (SQLiteDataReader dataReader = command.ExecuteReader())
                        {
                            if (dataReader.Read())
                            {
                                DateTime timestamp = DateTime.Now;
                                if (DateTime.TryParseExact(System.Convert.ToString(dataReader["CREATED"]), "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out timestamp))
                                {
                                    result.ReportCreated = timestamp;
                                }

                                result.State = (Report.ReportState)System.Convert.ToInt32(dataReader["STATE"]);

                                object getMembers = dataReader["PROCESS_NESTED_MEMBERS"];
                                if (getMembers != null && getMembers != DBNull.Value)
                                {
                                    result.GetNestedGroupMembers = System.Convert.ToBoolean(getMembers);
                                }
                            }
                        }
                    }

                    AccountData.Load(conn, transaction, result.ID);

                    Folder.Load(conn, transaction, result);

                    conn.Close();
                }
                catch (Exception ex)
                {
                    transaction.Rollback();
                    throw ExceptionHelperLog.Log(ex, "Problems while loading report.");
                }
                finally
                {
                    ServiceLocator.Current.GetInstance<Cache>().AccountDataIDMapping.Clear();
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
