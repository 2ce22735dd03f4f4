/*
 * Checks, for one field of each kind, that FilterOperation.GetDictionary offers exactly the
 * expected operator keys, each named as GetEnumName names it.
 */
using NTFSPermissionsAuditor.Enums;
using Xunit;

namespace NTFSPermissionsAuditor.Tests
{
    public class FilterOperationTests
    {
        [Theory]
        [InlineData(FieldType.DirectoryOwner, new[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 })] // text
        [InlineData(FieldType.AccDisabled, new[] { FilterOperation.IsEqual, FilterOperation.NotEquals })] // yes/no
        [InlineData(FieldType.PermBasic, new[] { FilterOperation.Contains, FilterOperation.NotContains })] // permission
        public void GetDictionary_OffersTheOperatorsOfTheFieldKind(int field, int[] expectedOperations)
        {
            var operations = FilterOperation.GetDictionary(field);

            // Both sides are sorted, so only the set of keys is compared and the dictionary's own
            // order doesn't matter.
            Assert.Equal(expectedOperations.OrderBy(x => x), operations.Keys.OrderBy(x => x));
            Assert.All(operations, op => Assert.Equal(FilterOperation.GetEnumName(op.Key), op.Value));
        }
    }
}
