/*
 * Holds one directory path belonging to a profile, with a selection flag, as an observable object
 * whose setters raise change notifications for bound views, and persists it as a row of
 * PROFILE_DIRECTORIES through DBHelper. An ID of -1 marks an item not yet stored: Save inserts it
 * and takes the new row ID, otherwise it updates the existing row. Delete removes the row only
 * when an ID has been assigned.
 */
using GalaSoft.MvvmLight;
using System;
using System.Data.SQLite;
using NTFSPermissionsAuditor.Utils;

namespace NTFSPermissionsAuditor.Model
{
    public class DirectoryItem : ObservableObject
    {
        /// <summary>
        /// Table used by both Save and Delete, so every row of this class goes to the same table.
        /// </summary>
        private string TABLE_NAME = "PROFILE_DIRECTORIES";

        public int ID { get; set; }

        public int ProfileID { get; set; }

        public const string DirectoryPathPropertyName = "DirectoryPath";
        private string _directoryPath = string.Empty;

        public string DirectoryPath
        {
            get
            {
                return _directoryPath;
            }

            set
            {
                // MvvmLight's Set assigns the field and raises PropertyChanged under the given
                // name only when the new value differs from the current one.
                Set(DirectoryPathPropertyName, ref _directoryPath, value);
            }
        }

        public const string IsSelectedPropertyName = "IsSelected";
        private bool _isSelected;

        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }

            set
            {
                Set(IsSelectedPropertyName, ref _isSelected, value);
            }
        }


        public DirectoryItem(int id, string path, bool isSelected, int profileID)
        {
            ID = id;
            DirectoryPath = path;
            IsSelected = isSelected;
            ProfileID = profileID;
        }

        /// <summary>
        /// Overload for untyped values, such as fields read from a data row, converting each with
        /// Convert before chaining to the typed constructor; a value that cannot convert throws
        /// here.
        /// </summary>
        public DirectoryItem(object id, object path, object isSelected, object profileId)
            : this(Convert.ToInt32(id), Convert.ToString(path), Convert.ToBoolean(isSelected), Convert.ToInt32(profileId))
        {
        }

        #region DATABASEOPERATIONS
        /// <summary>
        /// The profileID argument always overwrites ProfileID first. Setting newProfile forces an
        /// insert even when ID is already set, so an item that has an ID is written as a new row
        /// under that profile. Returns the ID after the write.
        /// </summary>
        public int Save(DBHelper dbEngine, int profileID, bool newProfile = false)
        {
            ProfileID = profileID;
            if ((ID == -1) || newProfile)
            {
                // IsSelected is stored as 1 or 0 rather than a boolean.
                long newId = dbEngine.InsertObject(
                                TABLE_NAME,
                                new string[]
                                {
                                    "PROFILE_ID",
                                    "DIRECTORY_PATH",
                                    "IS_SELECTED"
                                },
                                new SQLiteParameter[]
                                {
                                    new SQLiteParameter("@PROFILE_ID", ProfileID),
                                    new SQLiteParameter("@DIRECTORY_PATH", DirectoryPath),
                                    new SQLiteParameter("@IS_SELECTED", IsSelected ? 1 : 0)
                                }, false);
                // If the insert does not return a positive ID, ID keeps its previous value, so an
                // unsaved item stays at -1 and the next Save inserts again.
                if (newId > 0)
                {
                    ID = (int)newId;
                }
            }
            else
            {
                // PROFILE_ID is not among the updated columns, so changing the profile of a stored
                // item only updates ProfileID in memory; @ID is passed after the column values
                // rather than as a column.
                dbEngine.UpdateObject(
                                TABLE_NAME,
                                new string[]
                                {
                                    "DIRECTORY_PATH",
                                    "IS_SELECTED",
                                },
                                new SQLiteParameter[]
                                {
                                    new SQLiteParameter("@DIRECTORY_PATH", DirectoryPath),
                                    new SQLiteParameter("@IS_SELECTED", IsSelected ? 1 : 0),
                                    new SQLiteParameter("@ID", ID)
                                });
            }
            return ID;
        }

        /// <summary>
        /// Items that were never saved (ID -1) are skipped; ID is not reset after deletion, so a
        /// later Save without newProfile issues an update.
        /// </summary>
        public void Delete(DBHelper dbEngine)
        {
            if (ID > -1)
            {
                dbEngine.DeleteObject(
                        TABLE_NAME,
                        new SQLiteParameter[]
                        {
                            new SQLiteParameter("@ID", ID)
                        });
            }
        }
        #endregion
    }
}
