/*
 * Integer codes for two task modes, a plain audit and a comparison with the previous audit's
 * results, with display names. GetDictionary returns both modes, and GetEnumName returns a fixed
 * message for any other code.
 */
using System.Collections.Generic;

namespace NTFSPermissionsAuditor.Enums
{
    public static class TaskMode
    {
        public const int AuditMode = 1;
        public const int ChangeMode = 2;

        public static Dictionary<int, string> GetDictionary()
        {
            return new Dictionary<int, string>
            {
                { AuditMode, GetEnumName(AuditMode) },
                { ChangeMode, GetEnumName(ChangeMode) },
            };
        }
        public static string GetEnumName(int enumKey)
        {
            switch (enumKey)
            {
                case AuditMode:
                    return "Audit only";
                case ChangeMode:
                    return "Find changes compared to previous audit results";
                default:
                    return "Unrecognised task mode";
            }
        }
    }
}
