using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NTFSPermissionsAuditor.Models
{
    public class ExcludeItem : ObservableObject
    {
        /// <summary>
        /// Database ID of the exclude item
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        ///  Profile id to which it belongs
        /// </summary>
        public int ProfileId { get; set; }

        public Profile Profile { get; set; }

        /// <summary>
        /// A list of exclude types
        /// </summary>
        public enum ExcludeType { DirectoryPath=1,DirectoryName=2,PrincipalAccountName=3,DirectoryLimit=4,AccountNameContains=5 };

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
                SetProperty(ref _type, value);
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
                SetProperty(ref _value, value);
            }
        }
        public const string SIDValuePropertyName = "SidValue";
        private string? _sidValue = String.Empty;

        /// <summary>
        /// Gets or sets the SID value of the principal exclude
        /// </summary>
        public string? SidValue
        {
            get
            {
                return _sidValue;
            }
            set
            {
                SetProperty(ref _sidValue, value);
            }
        }

        /// <summary>
        /// Gets or sets the depth from which the directory is excluded (DirectoryLimit)
        /// </summary>
        public int ExcludeDepthLimit { get; set; }

        public ExcludeItem()
        {
        }

        /// <summary>
        /// Creates a new exclude item
        /// </summary>
        /// <param name="excludeType"></param>
        /// <param name="excludeValue"></param>
        /// <param name="sidValue"></param>
        public ExcludeItem(ExcludeType excludeType, string excludeValue, string sidValue = "")
        {
            //Values
            Type = excludeType;
            Value = excludeValue;
            SidValue = sidValue;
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
    }
}
