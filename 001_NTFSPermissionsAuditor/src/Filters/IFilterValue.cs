/*
 * Contract for a filter value offering integer-keyed names and a lookup from a key to its name.
 */
using System.Collections.Generic;

namespace NTFSPermissionsAuditor.Filters
{
    public interface IFilterValue
    {
        Dictionary<int, string> GetDictionary();

        string GetEnumName(int enumKey);
    }
}
