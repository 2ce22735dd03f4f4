/*
 * Checks that the drop-down filter editor reads a FilterItem's stored text value as its int key
 * and, when a new key is chosen, writes that key back to the item as text.
 */
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.FilterViewModel;
using Xunit;

namespace NTFSPermissionsAuditor.Tests
{
    public class FilterEditorViewModelTests
    {
        // The choice list selects by int key; FilterItem keeps and compares the key as text.
        [Fact]
        public void DropDownEditor_ShowsTheStoredChoiceAndStoresTheChosenKeyAsText()
        {
            var item = new FilterItem(true) { Field = FieldType.AccType, Operation = FilterOperation.IsEqual, FilterValue = AccountType.Group.ToString() };
            var editor = new DropDownFilterEditorViewModel(item, readOnly: false);

            Assert.Equal(AccountType.Group, editor.FilterValue);
            Assert.Contains(AccountType.Group, editor.DropDownFilterValuesOptions.Keys);

            // Setting the editor's value writes straight through to the wrapped item, so no other
            // call is needed before reading it back.
            editor.FilterValue = AccountType.Computer;

            Assert.Equal(AccountType.Computer.ToString(), item.FilterValue);
        }
    }
}
