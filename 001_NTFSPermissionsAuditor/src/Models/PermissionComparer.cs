/*
 * Lets hash-based collections and LINQ Distinct treat two Permission objects as the same when
 * their type, rights and SID string all match.
 */
namespace NTFSPermissionsAuditor.Models
{
    using System.Collections.Generic;
    using System.Security.AccessControl;
    using System.Security.Principal;

    using NTFSPermissionsAuditor.Core;

    /// <summary>
    /// Class for comparing Permissions.
    /// </summary>
    public class PermissionComparer : IEqualityComparer<Permission>
    {
        public bool Equals(Permission x, Permission y)
        {
            return x.Type == y.Type && x.PermissionRights == y.PermissionRights && x.SidString.Equals(y.SidString);
        }

        public int GetHashCode(Permission obj)
        {
            // Equal permissions give equal XOR hashes, so this stays consistent with Equals.
            return obj.Type.GetHashCode() ^ obj.PermissionRights.GetHashCode() ^ obj.SidString.GetHashCode();
        }
    }
}
