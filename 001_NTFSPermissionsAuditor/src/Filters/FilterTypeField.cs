/*
 * Key/display-text pair for a filter field; sorting orders by the text with string.CompareTo, so
 * Value must not be null.
 */
using System;

using NTFSPermissionsAuditor.Enums;

namespace NTFSPermissionsAuditor.Filters
{
    public class FilterTypeField : IComparable<FilterTypeField>
    {
        public int Key { get; set; }
        public string Value { get; set; }

        public FilterTypeField(int key, string value)
        {
            Key = key;
            Value = value;
        }

        public int CompareTo(FilterTypeField other)
        {
            return Value.CompareTo(other.Value);
        }
    }
}
