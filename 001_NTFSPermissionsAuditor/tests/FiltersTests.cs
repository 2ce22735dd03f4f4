/*
 * Checks single filter conditions against folders built as a loaded report builds them. It covers
 * direct comparisons on folder fields, the condition a profile's ShowOnlyChangedFolders option
 * produces, and GetFilterState pruning a folder tree. Conditions are built without editors, and
 * each test links its folders by hand through ParentFolder and ChildFolders.
 */
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using Xunit;

namespace NTFSPermissionsAuditor.Tests
{
    public class FiltersTests
    {
        // Built as the report loader builds folders from the database.
        private static Folder DbFolder(int id, string owner, bool inherited, int? parentId = null) =>
            new Folder(id, "Data", @"D:\Data", "2024-01-01 12:00:00", owner, inherited, (int)Folder.FolderType.Complete, 0, parentId, string.Empty);

        // Temp filter items, as the Generator builds them: no editor controls are created.
        private static FilterItem Condition(int field, int operation, string value) =>
            new FilterItem(true) { Field = field, Operation = operation, FilterValue = value };

        /// <summary>
        /// The folder's owner differs from the first IsEqual value only in case, and the folder
        /// inherits. The rows show that these text comparisons ignore case and that "1" matches an
        /// inheriting folder. The PermMatchParent test is false for this folder, which has no
        /// parent set.
        /// </summary>
        [Theory]
        [InlineData(FieldType.DirectoryOwner, FilterOperation.IsEqual, @"contoso\FILE-ADMINS", true)]
        [InlineData(FieldType.DirectoryOwner, FilterOperation.IsEqual, @"contoso\Users", false)]
        [InlineData(FieldType.DirectoryOwner, FilterOperation.Contains, "admins", true)]
        [InlineData(FieldType.DirectoryOwner, FilterOperation.NotContains, "admins", false)]
        [InlineData(FieldType.DirectoryInherits, FilterOperation.IsEqual, "1", true)]
        [InlineData(FieldType.DirectoryInherits, FilterOperation.NotEquals, "1", false)]
        [InlineData(FieldType.PermMatchParent, FilterOperation.IsEqual, "1", false)]
        public void FilterFolder_EvaluatesFolderConditions(int field, int operation, string value, bool expected)
        {
            var folder = DbFolder(1, @"CONTOSO\File-Admins", inherited: true);

            Assert.Equal(expected, Condition(field, operation, value).FilterFolder(folder));
        }

        [Fact]
        public void ShowOnlyChangedFolders_KeepsTopFolderAndDropsFolderIdenticalToParent()
        {
            // A profile with only ShowOnlyChangedFolders set yields one group holding one
            // condition, taken out below.
            var groups = Generator.BuildProfileFilterGroups(new Profile { ShowOnlyChangedFolders = true });
            var root = DbFolder(1, "BUILTIN\\Administrators", inherited: false);
            var child = DbFolder(2, "BUILTIN\\Administrators", inherited: true, parentId: 1);
            // The child has the same owner as the root, and its ParentFolder object is set as well
            // as its parent id.
            child.ParentFolder = root;

            var condition = Assert.Single(Assert.Single(groups).Group);
            // The root, having no parent, passes, while the child, matching its parent, is
            // filtered out.
            Assert.True(condition.FilterFolder(root));
            Assert.False(condition.FilterFolder(child));
        }

        // A profile's base filter applied to a loaded report removes the folders that match nothing, at every depth
        [Fact]
        public void GetFilterState_WithDelete_RemovesNonMatchingFoldersBelowTheFirstLevel()
        {
            var groups = FilterItem.PrepareFilterLinkGroups(new FilterGroup { FilterItems = { Condition(FieldType.DirectoryOwner, FilterOperation.Contains, "admins") } });
            var root = DbFolder(1, @"CONTOSO\File-Admins", inherited: false);
            var child = DbFolder(2, @"CONTOSO\File-Admins", inherited: true, parentId: 1);
            var grandchild = DbFolder(3, @"CONTOSO\Users", inherited: true, parentId: 2);
            foreach (var folder in new[] { root, child, grandchild })
            {
                folder.FolderPermissions.Add(new Permission(new AccountData()));
            }
            root.ChildFolders.Add(child);
            child.ChildFolders.Add(grandchild);

            // With delete set, folders that match nothing are removed from their parents'
            // ChildFolders. The grandchild's owner doesn't contain "admins", so it goes, while the
            // child, whose owner does, stays.
            FilterItem.GetFilterState(root, groups, true);

            Assert.Same(child, Assert.Single(root.ChildFolders));
            Assert.Empty(child.ChildFolders);
        }
    }
}
