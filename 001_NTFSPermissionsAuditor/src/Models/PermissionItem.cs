namespace NTFSPermissionsAuditor.Models
{
    /// <summary>
    /// Class for storing information about Permission.
    /// </summary>
    public class PermissionItem
    {
        /// <summary>
        /// Type of the current permission.
        /// </summary>
        public int PermType { get; set; }
       
        /// <summary>
        /// FileSystemRights text as string. Needed for Binding.
        /// </summary>
        public string Name { get; set; }                            

        /// <summary>
        /// Bool value which indicates if permission is allowed.
        /// </summary>
        public bool Allow { get; set; }                             

        /// <summary>
        /// Bool value which indicates if permission is denied.
        /// </summary>
        public bool Deny { get; set; }      

        /// <summary>
        /// Initializes a new instance of the PermissionItem class.
        /// </summary>
        /// <remarks>
        /// Main constructor for this class
        /// </remarks>
        /// <param name="name">Name of PermissionItem in text.</param>
        public PermissionItem(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Initializes a new instance of the PermissionItem class.
        /// </summary>
        /// <remarks>
        /// Second constructor for this class which also initializes Allow and Deny
        /// </remarks>
        /// <param name="name">Name of PermissionItem in text.</param>
        /// <param name="allow">Bool value to which Allow and Deny is set</param>
        public PermissionItem(string name, bool allow)
        {
            Name = name;
            Allow = allow;
            Deny = !allow;
        }
    }
}
