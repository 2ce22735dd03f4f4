using System;
using System.Linq;
using NTFSPermissionsAuditor.Utils;
using GalaSoft.MvvmLight;
using System.Data.SQLite;

namespace NTFSPermissionsAuditor.Model
{
    public class ExcludeItem : ObservableObject
    {
        private string TABLE_NAME = "PROFILE_EXCLUDES";

        /// <summary>
        /// Database ID of the exclude item
        /// </summary>
        public int ID { get; set; }

        /// <summary>
        ///  Profile id to which it belongs
        /// </summary>
        public int ProfileID { get; set; }

        /// <summary>
        /// A list of exclude types
        /// </summary>
        public enum ExcludeType { DirectoryPath=1,DirectoryName=2,PrincipalAccountName=3 };

        public const string TypePropertyName = "Type";
        private ExcludeType _type;

        /// <summary>
        /// Gets or sets the type of exclude
        /// </summary>
        public ExcludeType Type
        {
            get
            {
                return _type;
            }
            set
            {
                Set<ExcludeType>(TypePropertyName, ref _type, value);
            }
        }

        public const string ValuePropertyName = "Value";
        private string _value = String.Empty;

        /// <summary>
        /// Gets or sets the value of the exclude
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                Set<string>(ValuePropertyName, ref _value, value);
            }
        }
        public const string SIDValuePropertyName = "SIDValue";
        private string _sidValue = String.Empty;

        /// <summary>
        /// Gets or sets the SID value of the principal exclude
        /// </summary>
        public string SIDValue
        {
            get
            {
                return _sidValue;
            }
            set
            {
                Set<string>(SIDValuePropertyName, ref _sidValue, value);
            }
        }

        /// <summary>
        /// Creates a new exclude item
        /// </summary>
        /// <param name="excludeType"></param>
        /// <param name="excludeValue"></param>
        /// <param name="sidValue"></param>
        public ExcludeItem(ExcludeType excludeType, string excludeValue, string sidValue = "")
        {
            //defaults
            ID = -1; //mark as new object

            //Values
            Type = excludeType;
            Value = excludeValue;
            SIDValue = sidValue;
        }

        /// <summary>
        /// Loads an exclude item from an existing database record
        /// </summary>
        /// <param name="id"></param>
        /// <param name="excludeType"></param>
        /// <param name="excludeValue"></param>
        /// <param name="profileId"></param>
        /// <param name="sidValue"></param>
        public ExcludeItem(object id, object excludeType, object excludeValue, object profileId, object sidValue)
        {
            //defaults
            this.ID = Convert.ToInt32(id);

            //Values
            Type = (ExcludeType)Convert.ToInt32(excludeType);
            Value = Convert.ToString(excludeValue);
            ProfileID = Convert.ToInt32(profileId);
            if(DBHelper.CheckNotNull(sidValue))
            SIDValue = Convert.ToString(sidValue);
        }

        /// <summary>
        /// Gets a string representation of the exclude, in this case it will just return the value
        /// This is required for proper display in WPF controls.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return this.Value;
        }

        /// <summary>
        /// Inserts/Updates exclude item into database
        /// </summary>
        /// <param name="dbEngine"></param>
        /// <param name="profileID"></param>
        /// <param name="newProfile"></param>
        /// <returns></returns>
        public int Save(DBHelper dbEngine, int profileID, bool newProfile = false)
        {

            this.ProfileID = profileID;

            if (ID == -1 | newProfile == true)
            {
                long val = dbEngine.InsertObject(TABLE_NAME, new string[] { "PROFILE_ID", "EXCLUDE_TYPE", "EXCLUDE_VALUE", "EXCLUDE_SID_VALUE" },
                    new SQLiteParameter[] { 
                    new SQLiteParameter("@PROFILE_ID", ProfileID),
                    new SQLiteParameter("@EXCLUDE_TYPE", (int)Type),
                    new SQLiteParameter("@EXCLUDE_VALUE", Value),
                    new SQLiteParameter("@EXCLUDE_SID_VALUE", SIDValue)
                }, false);

                if (val > 0)
                    ID = (int)val;

            }
            else
            {
                //update the existing profile
                    dbEngine.UpdateObject(TABLE_NAME,new string[] { "EXCLUDE_TYPE", "EXCLUDE_VALUE", "EXCLUDE_SID_VALUE" },
                    new SQLiteParameter[] { 
                    new SQLiteParameter("@EXCLUDE_TYPE", (int)Type),
                    new SQLiteParameter("@EXCLUDE_VALUE", Value) ,
                    new SQLiteParameter("@EXCLUDE_SID_VALUE", SIDValue) ,
                    new SQLiteParameter("@ID", ID)
                    });
                 
            }

            return ID;

            
        }

        /// <summary>
        /// Deletes exclude item from database
        /// </summary>
        /// <param name="dbEngine"></param>
        public void Delete(DBHelper dbEngine)
        {
            if (ID > -1)
            {
                dbEngine.DeleteObject(TABLE_NAME, new SQLiteParameter[] { new SQLiteParameter("@ID", ID) });
            }
        }



    }
}
