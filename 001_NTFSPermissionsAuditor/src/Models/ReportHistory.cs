namespace NTFSPermissionsAuditor.Models
{
    using System.Collections.ObjectModel;

    using CommunityToolkit.Mvvm.ComponentModel;

    /// <summary>
    /// Class for processing report history tree. Contain name of item, its report ID and collection of child items.
    /// </summary>
    public class ReportHistory : ObservableObject
    {
        private string _name = string.Empty;
        /// <summary>
        /// The <see cref="Name" /> property's name.
        /// </summary>
        public const string NamePropertyName = "Name";

        private ObservableCollection<ReportHistory> _childHistortyItems;
        /// <summary>
        /// The <see cref="ChildHistoryItems" /> property's name.
        /// </summary>
        public const string ChildHistoryItemsPropertyName = "ChildHistoryItems";

        private int _reportID = -1;
        /// <summary>
        /// The <see cref="ReportID" /> property's name.
        /// </summary>
        public const string ReportIDPropertyName = "ReportID";

        private int _profileID = -1;
        /// <summary>
        /// The <see cref="ProfileID" /> property's name.
        /// </summary>
        public const string ProfileIDPropertyName = "ProfileID";

        /// <summary>
        /// Initializes a new instance of the ReportHistory class.
        /// </summary>
        /// <remarks>
        /// Constructorfor StoredSettings
        /// </remarks>
        /// <param name="name">Profile name</param>
        /// <param name="profile">Profile profile</param>
        public ReportHistory(string name, Profile profile = null)
        {
            this.Name = name;

            if (profile != null) 
            {
                this.ProfileID = profile.Id;
            }

            this.ChildHistoryItems = new ObservableCollection<ReportHistory>();
        }

        /// <summary>
        /// Initializes a new instance of the ReportHistory class.
        /// </summary>
        /// <remarks>
        /// Constructor for Report
        /// </remarks>
        /// <param name="name">Report name which maps to report created.</param>
        /// <param name="reportID">Report id</param>
        public ReportHistory(string name, int reportID)
        {
            this.Name = name;
            this.ReportID = reportID;
        }

        public string Name
        {
            get
            {
                return this._name;
            }

            set
            {
                SetProperty(ref this._name, value);
            }
        }        

        public ObservableCollection<ReportHistory> ChildHistoryItems
        {
            get
            {
                return this._childHistortyItems;
            }

            set
            {
                SetProperty(ref this._childHistortyItems, value);
            }
        }

        public int ReportID
        {
            get
            {
                return this._reportID;
            }

            set
            {
                SetProperty(ref this._reportID, value);
            }
        }

        public int ProfileID
        {
            get
            {
                return this._profileID;
            }

            set
            {
                SetProperty(ref this._profileID, value);
            }
        }
    }
}
