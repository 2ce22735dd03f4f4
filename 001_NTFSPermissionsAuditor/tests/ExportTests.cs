/*
 * Tests ExportGenerator and ReportComparator on reports built in memory. Helpers build a folder
 * tree with a fixed owner, date and type, and fill the report's account cache so that permission
 * rows resolve to names. Each test runs the generator in one or more formats and reads the files
 * back: CSV by splitting lines, Excel through ClosedXML, XML through XDocument and PDF by
 * collecting the text operators of each page. The generator reads its options from a
 * UserSettingsHelper backed by a migrated SQLite database in the test's own temp folder, so a test
 * sets those options before it calls Init.
 */
using System.Security.AccessControl;
using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Enums;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.Tests;

/// <summary>
/// ExportGenerator as ReportViewModel and CmdViewModel call it (Init/InitChanges, then Export/ExportChangeReport),
/// each written file read back. Permissions are built as Permission.LoadAsync builds them, from the report's account cache
/// (AccountData.LoadAsync itself builds a SecurityIdentifier, which Linux can't, so the cache is filled here).
/// </summary>
public sealed class ExportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so each test has its own folder, database and
    /// export files; Dispose deletes the folder.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("ntfspa-export-").FullName;
    private string DbLocation => "Data Source=" + Path.Combine(dir, "ntfspa.db");
    private readonly SQLiteDbContext db;
    private readonly UserSettingsHelper settings;

    public ExportTests()
    {
        db = new SQLiteDbContext(new DbContextOptionsBuilder<SQLiteDbContext>().UseSqlite(DbLocation).Options);
        // Migrating creates the tables that the settings helper reads and writes.
        db.Database.Migrate();
        settings = new UserSettingsHelper(NullLogger<UserSettingsHelper>.Instance, db);
    }

    public void Dispose()
    {
        db.Dispose();
        // Clearing the connection pools releases the SQLite file before the folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    // The file types the save dialogs of ReportViewModel offer
    private static readonly Dictionary<ExportFormats, string> Extensions = new()
    {
        [ExportFormats.Excel] = "xlsx", [ExportFormats.CSV] = "csv", [ExportFormats.HTML] = "html", [ExportFormats.XML] = "xml", [ExportFormats.PDF] = "pdf"
    };

    /// <summary>
    /// Every generator shares the one settings helper, so a setting changed earlier in a test
    /// applies to the export.
    /// </summary>
    private ExportGenerator NewGenerator() => new(NullLogger<ExportGenerator>.Instance, settings);

    private static Folder Dir(string path, params Folder[] children)
    {
        // Name is the text after the last backslash: "C:\Data\Finance" gives "Finance". A path
        // with no backslash gives LastIndexOf -1, so the range starts at 0 and the whole path is
        // the name.
        var folder = new Folder
        {
            Name = path[(path.LastIndexOf('\\') + 1)..], Path = path, Owner = @"BUILTIN\Administrators",
            Inherited = true, Modified = new DateTime(2024, 1, 1), Type = Folder.FolderType.Complete
        };
        foreach (var child in children)
        {
            // Each child gets its parent link as well as its place in ChildFolders, so the tree
            // can be walked in both directions.
            child.ParentFolder = folder;
            folder.ChildFolders.Add(child);
        }
        return folder;
    }

    /// <summary>
    /// A nonzero Id, unlike the tests that set Id 0 to export a report kept only in memory.
    /// </summary>
    private static Report ReportOf(Folder root) => new() { Id = 1, ReportCreated = new DateTime(2024, 2, 1), FolderTree = { root } };

    // Old: C:\Data { Finance, Old }. New: c:\data with inheritance off and a new date { Finance with another owner, New }
    private static async Task<List<ReportChanges>> CompareAsync(Folder.FolderType oldRootType = Folder.FolderType.Complete)
    {
        var oldRoot = Dir(@"C:\Data", Dir(@"C:\Data\Finance"), Dir(@"C:\Data\Old"));
        oldRoot.Type = oldRootType;
        // The new root differs from the old one only by letter case, yet the expected changes name
        // it as changed rather than as deleted and new, so folders are matched case-insensitively.
        var newRoot = Dir(@"c:\data", Dir(@"C:\Data\Finance"), Dir(@"C:\Data\New"));
        newRoot.Inherited = false;
        newRoot.Modified = new DateTime(2024, 3, 1);
        // The owner of the first child is changed, so the comparison should report an owner
        // change.
        newRoot.ChildFolders[0].Owner = @"CONTOSO\jane";
        return await new ReportComparator(NullLogger<ReportComparator>.Instance).CompareAsync(ReportOf(oldRoot), ReportOf(newRoot));
    }

    // The accounts of a report as the loader caches them: database id -> SID -> account
    private static readonly (int Id, string Sid, string Name, int Type)[] Accounts =
    [
        (1, "S-1-1-0", "Everyone", AccountType.Group),
        (2, "S-1-5-21-1-2-3-1101", @"CONTOSO\Finance", AccountType.Group),
        (3, "S-1-5-21-1-2-3-1102", @"CONTOSO\jane", AccountType.User),
    ];

    private static Report WithAccounts(Report report)
    {
        foreach (var (id, sid, name, type) in Accounts)
        {
            // DisplayName is the text after the backslash: "Everyone" has none, so IndexOf gives
            // -1 and the whole name is kept.
            report._cache.AccountDataCache[sid] = new AccountData { Id = id, SidValue = sid, AccountName = name, DisplayName = name[(name.IndexOf('\\') + 1)..], Type = type };
            // The reverse map from database id to SID lets a Permission built from an account id
            // find its account.
            report._cache.AccountDataIDMapping[id] = sid;
        }
        return report;
    }

    // A permission row as Permission.LoadAsync reads it (AppliesTo 7 = this folder, subfolders and files)
    private static Permission Perm(Report report, int accountId, FileSystemRights rights, bool inherited = false, bool allow = true, int appliesTo = 7) =>
        new(0, accountId, inherited, allow, appliesTo, (int)rights, DBNull.Value, true, report._cache);

    /// <summary>
    /// The rows expect this to be shown as "Modify", so the Synchronize bit does not change the
    /// basic permission label.
    /// </summary>
    private const FileSystemRights ModifyAce = FileSystemRights.Modify | FileSystemRights.Synchronize;

    // C:\Data: Everyone full control. Finance: Everyone inherited, CONTOSO\Finance modify on this folder and subfolders,
    // CONTOSO\jane denied write on this folder only. HR: Everyone inherited.
    private static Report PermissionReport()
    {
        // The first child is Finance at index 0 and the second is HR at index 1.
        var report = WithAccounts(ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance"), Dir(@"C:\Data\HR"))));
        var root = report.FolderTree[0];
        root.FolderPermissions.Add(Perm(report, 1, FileSystemRights.FullControl));
        // Applies-to value 3 appears as "This folder and subfolders" and 1 as "This folder only"
        // in the expected rows; the denied Write with Synchronize appears as "Write".
        root.ChildFolders[0].FolderPermissions.AddRange([Perm(report, 1, FileSystemRights.FullControl, inherited: true), Perm(report, 2, ModifyAce, appliesTo: 3),
                                                         Perm(report, 3, FileSystemRights.Write | FileSystemRights.Synchronize, allow: false, appliesTo: 1)]);
        root.ChildFolders[1].FolderPermissions.Add(Perm(report, 1, FileSystemRights.FullControl, inherited: true));
        return report;
    }

    /// <summary>
    /// Rows are in tree order: the root first, then each child, with each folder's permissions in
    /// the order they were added. The last column shows "Yes" or "No" for inherited.
    /// </summary>
    private static readonly (string, string, string, string, string, string)[] PermissionRows =
    [
        (@"C:\Data", "Everyone", "Allow", "Full Control", "This folder, subfolders and files", "No"),
        (@"C:\Data\Finance", "Everyone", "Allow", "Full Control", "This folder, subfolders and files", "Yes"),
        (@"C:\Data\Finance", @"CONTOSO\Finance", "Allow", "Modify", "This folder and subfolders", "No"),
        (@"C:\Data\Finance", @"CONTOSO\jane", "Deny", "Write", "This folder only", "No"),
        (@"C:\Data\HR", "Everyone", "Allow", "Full Control", "This folder, subfolders and files", "Yes"),
    ];

    // The data rows of a CSV export or of an Excel sheet written without metadata, each as column name -> value
    private static List<Dictionary<string, string>> Rows(string path)
    {
        List<string[]> lines;
        if (path.EndsWith(".csv"))
        {
            // Every field is quoted, so the first and last characters are cut off and the line is
            // split on the quote-comma-quote separator; this only works while no value contains
            // that sequence.
            lines = File.ReadAllLines(path).Select(l => l[1..^1].Split("\",\"")).ToList();
        }
        else
        {
            using var book = new XLWorkbook(path);
            var sheet = book.Worksheet(1);
            // The width comes from the header row, so a data row with empty trailing cells still
            // yields one value per column.
            var width = sheet.Row(1).LastCellUsed()!.Address.ColumnNumber;
            lines = sheet.RowsUsed().Select(r => r.Cells(1, width).Select(c => c.GetString()).ToArray()).ToList();
        }
        // The first line is the header; each later line is zipped with it into a
        // column-name-to-value map.
        return lines.Skip(1).Select(l => lines[0].Zip(l).ToDictionary(x => x.First, x => x.Second)).ToList();
    }

    private string ExportFolderView(Report report, ExportFormats format, bool filterActive = false)
    {
        // With metadata off, the header is the first line, as Rows expects.
        settings.ExportIncludeMetadata = false;
        var path = Path.Combine(dir, "FolderPermissionReport." + Extensions[format]);
        var generator = NewGenerator();
        // The positional flags are folder view on, account view off and Pro on, followed by null
        // column settings.
        generator.Init(report, path, true, false, true, null, CancellationToken.None, new Profile(), DbLocation, filterActive);
        Assert.True(generator.Export(format));
        return path;
    }

    [Theory]
    [InlineData(ExportFormats.CSV)]
    [InlineData(ExportFormats.Excel)]
    public void FolderView_HasOneRowPerPermission(ExportFormats format)
    {
        var report = PermissionReport();

        var path = ExportFolderView(report, format);

        var rows = Rows(path);
        // The tuples compare in order, so both the set of rows and their sequence are checked.
        Assert.Equal(PermissionRows, rows.Select(r => (r["Path"], r["Account Name"], r["Access Type"], r["Basic Permissions"], r["Applies To"], r["Inherited"])));
        if (format == ExportFormats.Excel)
        {
            // the basic permission cell is coloured as the folder tree shows it
            static IEnumerable<Permission> All(Folder f) => f.FolderPermissions.Concat(f.ChildFolders.SelectMany(All));
            using var book = new XLWorkbook(path);
            var sheet = book.Worksheet("Folder View");
            // The Basic Permissions column is found by its header text rather than by a fixed
            // index.
            var column = sheet.Row(1).CellsUsed().First(c => c.GetString() == "Basic Permissions").Address.ColumnNumber;
            // The tree is walked depth-first in the same order as the rows, so the colour of each
            // permission is paired with the fill of the data row from row 2 on; only red, green
            // and blue are compared.
            Assert.Equal(All(report.FolderTree[0]).Select(p => (p.BasicPermissionsBGColor.Color.R, p.BasicPermissionsBGColor.Color.G, p.BasicPermissionsBGColor.Color.B)),
                         Enumerable.Range(2, rows.Count).Select(r => sheet.Cell(r, column).Style.Fill.BackgroundColor.Color).Select(c => (c.R, c.G, c.B)));
        }
    }

    // An account's display name and description holding double quotes and a comma: the CSV doubles the quotes, so a
    // CSV reader reads each row with its columns and the text as it was, in the folder view and in the account view
    // (the root's own permission left out, as in AccountView_ListsEachAccountWithItsFolders)
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Csv_DoublesQuotesInAccountText(bool folderView)
    {
        var report = PermissionReport();
        var jane = report._cache.AccountDataCache["S-1-5-21-1-2-3-1102"];
        jane.DisplayName = "Jane \"JJ\" Doe";
        jane.Description = "Finance, \"core\" team";
        // Id 0 makes the generator export this report from memory.
        report.Id = 0;
        report.FolderTree[0].FolderPermissions.Clear();
        if (!folderView)
        {
            // The account view is exported from PrincipalTree, so the tree has to be built before
            // Init.
            report.PrincipalTree.AddRange(await new PrincipalViewGenerator(NullLogger<PrincipalViewGenerator>.Instance).PreparePrincipalView(report), false);
        }
        var path = Path.Combine(dir, "Report.csv");
        var generator = NewGenerator();

        generator.Init(report, path, folderView, !folderView, true, null, CancellationToken.None, new Profile(), DbLocation, false);
        Assert.True(generator.Export(ExportFormats.CSV));

        // TextFieldParser reads doubled quotes inside a quoted field as one quote, so correct
        // quoting gives the original text and the right number of columns.
        using var parser = new Microsoft.VisualBasic.FileIO.TextFieldParser(path) { HasFieldsEnclosedInQuotes = true };
        parser.SetDelimiters(",");
        var header = parser.ReadFields()!;
        var rows = new List<string[]>();
        while (!parser.EndOfData)
        {
            rows.Add(parser.ReadFields()!);
        }
        // With the root's permission cleared, three rows remain on Finance and one on HR, which
        // also makes four account-and-folder rows in the account view.
        Assert.Equal(4, rows.Count);
        Assert.All(rows, r => Assert.Equal(header.Length, r.Length));
        var janeRow = Assert.Single(rows, r => r[Array.IndexOf(header, "Account Name")] == @"CONTOSO\jane");
        Assert.Equal(("Jane \"JJ\" Doe", "Finance, \"core\" team", "Write"),
                     (janeRow[Array.IndexOf(header, "Display Name")], janeRow[Array.IndexOf(header, "Description")], janeRow[Array.IndexOf(header, "Basic Permissions")]));
    }

    // A condition on the account name, applied as ReportViewModel applies the profile's base filter to a loaded report
    // (non-matching folders removed) or a quick filter chosen in the report tab; the export leaves out what doesn't match
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FolderView_LeavesOutRowsTheFilterDoesNotMatch(bool profileFilter)
    {
        var report = PermissionReport();
        // The lower-case value is expected to match the upper-case domain prefix, so Contains
        // ignores case.
        var group = new FilterGroup { Name = "CONTOSO", FilterItems = { new FilterItem(true) { Field = FieldType.AccName, Operation = FilterOperation.Contains, FilterValue = "contoso" } } };
        var groups = profileFilter ? Generator.BuildProfileFilterGroups(new Profile { BaseFilterGroup = group }) : FilterItem.PrepareFilterLinkGroups(group);
        foreach (var folder in report.FolderTree)
        {
            FilterItem.GetFilterState(folder, groups, profileFilter);
        }

        // filterActive tells the export to skip folders and permissions marked as not matching.
        var path = ExportFolderView(report, ExportFormats.CSV, filterActive: true);

        // Only the rows of the domain group and the domain user remain; the Everyone rows are left
        // out.
        Assert.Equal(PermissionRows.Where(r => r.Item2.StartsWith("CONTOSO")), Rows(path).Select(r => (r["Path"], r["Account Name"], r["Access Type"], r["Basic Permissions"], r["Applies To"], r["Inherited"])));
    }

    // ReportViewModel.PreparePrincipalView fills the report's PrincipalTree, then the account view is exported; a report
    // audited with auto-save off (Id 0) is exported from memory. The account view names a root folder through AlphaFS
    // (kernel32), so the root's own permission is left out here. A changed filter builds the account view again.
    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public async Task AccountView_ListsEachAccountWithItsFolders(int runs)
    {
        var report = PermissionReport();
        report.Id = 0;
        report.FolderTree[0].FolderPermissions.Clear();
        for (var run = 0; run < runs; run++)
        {
            // On the second run the tree is cleared and built again, so the export must list each
            // account and folder once, not twice.
            report.PrincipalTree.Clear();
            report.PrincipalTree.AddRange(await new PrincipalViewGenerator(NullLogger<PrincipalViewGenerator>.Instance).PreparePrincipalView(report), false);
        }
        var path = Path.Combine(dir, "AccountPermissionsReport.csv");
        var generator = NewGenerator();

        generator.Init(report, path, false, true, true, null, CancellationToken.None, new Profile(), DbLocation, false);
        Assert.True(generator.Export(ExportFormats.CSV));

        // The rows are grouped by account and, within each account, listed by path.
        Assert.Equal(new[]
        {
            ("Everyone", @"C:\Data\Finance", "Full Control"), ("Everyone", @"C:\Data\HR", "Full Control"),
            (@"CONTOSO\Finance", @"C:\Data\Finance", "Modify"), (@"CONTOSO\jane", @"C:\Data\Finance", "Write"),
        }, Rows(path).Select(r => (r["Account Name"], r["Path"], r["Basic Permissions"])));
    }

    // Old C:\Data: CONTOSO\Finance modify, CONTOSO\jane denied write. New: the same modify, Everyone full control
    [Fact]
    public async Task Comparator_FindsPermissionLevelChanges()
    {
        var oldReport = WithAccounts(ReportOf(Dir(@"C:\Data")));
        oldReport.FolderTree[0].FolderPermissions.AddRange([Perm(oldReport, 2, ModifyAce), Perm(oldReport, 3, FileSystemRights.Write, allow: false, appliesTo: 1)]);
        var newReport = WithAccounts(ReportOf(Dir(@"C:\Data")));
        // The Modify row is the same in both reports, so it should produce no change; only the
        // removed deny and the new grant should remain.
        newReport.FolderTree[0].FolderPermissions.AddRange([Perm(newReport, 1, FileSystemRights.FullControl), Perm(newReport, 2, ModifyAce)]);

        var changes = await new ReportComparator(NullLogger<ReportComparator>.Instance).CompareAsync(oldReport, newReport);

        // The removed permission is listed before the added one, and only the new full-control
        // grant to Everyone carries the critical marker.
        Assert.Equal(new[]
        {
            (ReportChanges.ChangeType.PermissionDeleted, @"C:\Data", "Removed permission - jane Deny Write This folder only"),
            (ReportChanges.ChangeType.PermissionNew, @"C:\Data", "[NIS2 CRITICAL] New permission - Everyone Allow Full Control This folder, subfolders and files"),
        }, changes.Select(c => (c.Type, c.FolderPath, c.Changes)));
    }

    [Fact]
    public async Task Comparator_FindsFolderLevelChanges()
    {
        var changes = await CompareAsync();

        // The root's own changes come first, then the changes of its children in tree order, with
        // the deleted folder before the new one.
        Assert.Equal(new[]
        {
            (ReportChanges.ChangeType.FolderInheritanceChanged, @"C:\Data"),
            (ReportChanges.ChangeType.FolderModifiedChanged, @"C:\Data"),
            (ReportChanges.ChangeType.FolderOwnerChanged, @"C:\Data\Finance"),
            (ReportChanges.ChangeType.FolderDeleted, @"C:\Data\Old"),
            (ReportChanges.ChangeType.FolderNew, @"C:\Data\New"),
        }, changes.Select(c => (c.Type, c.FolderPath)));
        // Index 2 is the owner change of the Finance folder in the list above.
        Assert.Equal(@"Owner changed from BUILTIN\Administrators to CONTOSO\jane", changes[2].Changes);
    }

    /// <summary>
    /// If the old root is still processing, failed or canceled, the whole comparison yields
    /// nothing, its subfolders included; AccessDenied counts as finished.
    /// </summary>
    [Theory]
    [InlineData(Folder.FolderType.Processing, false)]
    [InlineData(Folder.FolderType.Failed, false)]
    [InlineData(Folder.FolderType.Canceled, false)]
    [InlineData(Folder.FolderType.AccessDenied, true)]
    public async Task Comparator_ComparesOnlyFinishedFolders(Folder.FolderType oldRootType, bool compared)
    {
        var changes = await CompareAsync(oldRootType);

        Assert.Equal(compared, changes.Count > 0);
    }

    [Theory]
    [InlineData(ExportFormats.CSV)]
    [InlineData(ExportFormats.HTML)]
    [InlineData(ExportFormats.XML)]
    [InlineData(ExportFormats.Excel)]
    [InlineData(ExportFormats.PDF)]
    public async Task ChangeReport_IsWrittenInEachFormat(ExportFormats format)
    {
        var changes = await CompareAsync();
        var path = Path.Combine(dir, "ChangeReport." + Extensions[format]);
        var generator = NewGenerator();

        // ToList hands the generator a list of its own; the final flag is false.
        generator.InitChanges(changes.ToList(), path, CancellationToken.None, false);
        Assert.True(generator.ExportChangeReport(format));

        switch (format)
        {
            case ExportFormats.CSV:
                var lines = File.ReadAllLines(path);
                Assert.Equal("\"Change Type\",\"Path\",\"Changes\"", lines[0]);
                // Each change becomes one fully quoted row made of its type text, its path and its
                // description.
                Assert.Equal(changes.Select(c => $"\"{c.TypeText}\",\"{c.FolderPath}\",\"{c.Changes}\""), lines.Skip(1));
                break;
            case ExportFormats.HTML:
                var html = File.ReadAllText(path);
                Assert.Contains("<th>Change Type</th>", html);
                // Splitting on "<tr>" gives one piece more than there are rows, so subtracting one
                // counts the header row plus one row per change.
                Assert.Equal(changes.Count + 1, html.Split("<tr>").Length - 1);
                Assert.Contains(@"<td>C:\Data\Old</td>", html);
                break;
            case ExportFormats.XML:
                var xml = XDocument.Load(path);
                Assert.Equal(changes.Select(c => c.FolderPath), xml.Root!.Elements("change").Select(e => (string)e.Element("path")!));
                // The last change is the new folder, which the XML writes as "Directory added".
                Assert.Equal("Directory added", (string)xml.Root.Elements("change").Last().Element("changetype")!);
                break;
            case ExportFormats.Excel:
                using (var book = new XLWorkbook(path))
                {
                    var sheet = book.Worksheet("Change Report");
                    Assert.Equal(new[] { "Change Type", "Path", "Changes" }, sheet.Row(1).Cells(1, 3).Select(c => c.GetString()));
                    // The last used row is the header plus one row per change.
                    Assert.Equal(changes.Count + 1, sheet.LastRowUsed()!.RowNumber());
                    Assert.Equal(changes.Select(c => c.FolderPath), Enumerable.Range(2, changes.Count).Select(r => sheet.Cell(r, 2).GetString()));
                }
                break;
            case ExportFormats.PDF:
                var text = PdfText(path);
                // The five changes fit on one page.
                Assert.Contains("Page 1 of 1", text);
                Assert.Contains("NTFS Permissions Auditor Free", text);
                foreach (var change in changes)
                {
                    Assert.Contains(change.FolderPath, text);
                }
                break;
        }
    }

    // The folder view of a report, as ReportViewModel.DoExportReportAsync starts it, with the metadata on and
    // the Owner column hidden in the column settings
    [Theory]
    [InlineData(ExportFormats.CSV)]
    [InlineData(ExportFormats.HTML)]
    [InlineData(ExportFormats.XML)]
    [InlineData(ExportFormats.Excel)]
    [InlineData(ExportFormats.PDF)]
    public void FolderView_IsWrittenInEachFormat(ExportFormats format)
    {
        settings.ExportIncludeMetadata = true;
        // The assertions show that this column setting hides the Owner column in every format.
        settings.ExportColumnSettings = "3";
        var report = ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance", Dir(@"C:\Data\Finance\2024")), Dir(@"C:\Data\HR")));
        // The profile's selected directory is what the metadata block lists after "Directories:".
        var profile = new Profile { Directories = { new DirectoryItem { DirectoryPath = @"C:\Data", IsSelected = true } } };
        var path = Path.Combine(dir, "FolderPermissionReport." + Extensions[format]);
        var generator = NewGenerator();

        generator.Init(report, path, true, false, true, settings.ExportColumnSettings, CancellationToken.None, profile, DbLocation, false);
        Assert.True(generator.Export(format));

        switch (format)
        {
            case ExportFormats.CSV:
                var header = File.ReadAllLines(path)[0];
                // The header starts with Inheritance straight after Path, with no Owner column,
                // and the metadata lines are not part of the CSV.
                Assert.StartsWith("\"Folder Name\",\"Path\",\"Inheritance\",\"Folder Modified\",\"Path Type\",\"Account Name\"", header);
                Assert.DoesNotContain("\"Owner\"", header);
                break;
            case ExportFormats.HTML:
                var html = File.ReadAllText(path);
                Assert.Contains(@"Directories: C:\Data<br>", html);
                Assert.Contains("<th>Folder Name</th>", html);
                Assert.DoesNotContain("<th>Owner</th>", html);
                break;
            case ExportFormats.XML:
                var folders = XDocument.Load(path).Root!;
                Assert.Equal("folders", folders.Name.LocalName);
                // Folders are nested in the XML, so Descendants returns them depth-first, the same
                // order as the tree.
                Assert.Equal(new[] { @"C:\Data", @"C:\Data\Finance", @"C:\Data\Finance\2024", @"C:\Data\HR" }, folders.Descendants("folder").Select(f => (string)f.Element("path")!));
                Assert.Null(folders.Descendants("folder").First().Element("owner"));
                // A path with a drive letter is typed "Local".
                Assert.Equal("Local", (string)folders.Descendants("folder").First().Element("pathtype")!);
                break;
            case ExportFormats.Excel:
                using (var book = new XLWorkbook(path))
                {
                    var sheet = book.Worksheet("Folder View");
                    Assert.Equal("Directories:", sheet.Cell(1, 1).GetString());
                    Assert.Equal(@"C:\Data", sheet.Cell(1, 2).GetString());
                    // The metadata rows come first, so the header row is found by searching column
                    // A for "Folder Name".
                    var headerRow = sheet.Column(1).CellsUsed().First(c => c.GetString() == "Folder Name").Address.RowNumber;
                    Assert.Equal(new[] { "Folder Name", "Path", "Inheritance" }, sheet.Row(headerRow).Cells(1, 3).Select(c => c.GetString()));
                    Assert.True(sheet.Cell(headerRow, 1).Style.Font.Bold);
                }
                break;
            case ExportFormats.PDF:
                var text = PdfText(path);
                Assert.Contains("Folder View", text);
                Assert.Contains("Page 1 of 1", text);
                // "SID" is expected in the PDF folder view even though no folder has a permission.
                Assert.Contains("SID", text);
                break;
        }
    }

    // Excel + folder view + Pro + "split by top folder": one file per top folder, named after it, and the chosen file for
    // the root folders themselves; otherwise one file
    [Theory]
    [InlineData(true, new[] { "FolderPermissionReport_Finance.xlsx", "FolderPermissionReport_HR.xlsx", "FolderPermissionReport.xlsx" })]
    [InlineData(false, new[] { "FolderPermissionReport.xlsx" })]
    public void FolderView_Excel_SplitsByTopFolder(bool isProVersion, string[] expectedFiles)
    {
        // The split applies only to an Excel folder-view export with Pro on; the non-Pro case
        // below writes a single file.
        settings.ExportSplitByTopFolder = true;
        settings.ExportIncludeMetadata = false;
        var report = ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance", Dir(@"C:\Data\Finance\2024")), Dir(@"C:\Data\HR")));
        var exportDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        var generator = NewGenerator();

        // Here the database location is an empty string.
        generator.Init(report, Path.Combine(exportDir, "FolderPermissionReport.xlsx"), true, false, isProVersion, null, CancellationToken.None, new Profile(), "", false);
        Assert.True(generator.Export(ExportFormats.Excel));

        Assert.Equal(expectedFiles, Directory.GetFiles(exportDir).Select(Path.GetFileName).Order());
        foreach (var file in Directory.GetFiles(exportDir))
        {
            using var book = new XLWorkbook(file);
            // With metadata off, each file's sheet starts with its header in A1.
            Assert.Equal("Folder Name", book.Worksheet("Folder View").Cell(1, 1).GetString());
        }
    }

    // Split by top folder: each permission lands in one file; the roots' own ones, those of a root without
    // subfolders too, in the chosen file
    [Fact]
    public void FolderView_Excel_SplitByTopFolder_KeepsTheRootsOwnPermissions()
    {
        settings.ExportSplitByTopFolder = true;
        var report = PermissionReport();
        // A second root with no subfolders; its permission must land in the chosen file, not in a
        // file of its own.
        var archive = Dir(@"D:\Archive");
        archive.FolderPermissions.Add(Perm(report, 2, ModifyAce));
        report.FolderTree.Add(archive);

        ExportFolderView(report, ExportFormats.Excel);

        // Ordinal order puts "FolderPermissionReport.xlsx" first, since '.' sorts before '_'.
        var files = Directory.GetFiles(dir, "*.xlsx").Order(StringComparer.Ordinal).ToList();
        Assert.Equal(new[] { "FolderPermissionReport.xlsx", "FolderPermissionReport_Finance.xlsx", "FolderPermissionReport_HR.xlsx" }, files.Select(Path.GetFileName));
        // The chosen file holds the root's own permission and then the second root's; the Finance
        // file holds its three rows and the HR file its one, so reading the files in that order
        // gives the rows in the order shown.
        Assert.Equal(PermissionRows.Take(1).Append((@"D:\Archive", @"CONTOSO\Finance", "Allow", "Modify", "This folder, subfolders and files", "No")).Concat(PermissionRows.Skip(1)),
                     files.SelectMany(Rows).Select(r => (r["Path"], r["Account Name"], r["Access Type"], r["Basic Permissions"], r["Applies To"], r["Inherited"])));
    }

    // ReportViewModel.DoExportNIS2ReportAsync: Init with neither view, then Export(NIS2ComplianceReport)
    [Fact]
    public void NIS2Report_CountsFoldersOfTheReport()
    {
        var report = ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance", Dir(@"C:\Data\Finance\2024")), Dir(@"C:\Data\HR")));
        var path = Path.Combine(dir, "NIS2_Compliance_Report.pdf");
        var generator = NewGenerator();

        // With both view flags off, the generator is prepared for the NIS2 report alone.
        generator.Init(report, path, false, false, true, null, CancellationToken.None, new Profile(), "", false);
        Assert.True(generator.Export(ExportFormats.NIS2ComplianceReport));

        var text = PdfText(path);
        Assert.Contains("NIS2 Compliance Report", text);
        // The audit period comes from the report's creation date, written as year-month-day.
        Assert.Contains("Audit Period: 2024-02-01", text);
        Assert.Contains("Critical Infrastructure Folders: 3", text);
        // The total counts every folder of the tree: the root, its two children and the one
        // grandchild.
        Assert.Contains("Total Folders Audited: 4", text);
        Assert.Contains("Art. 21 - Access Control", text);
    }

    // The text shown by the Tj/TJ operators of every page
    private static string PdfText(string path)
    {
        // The first five bytes must be the PDF header.
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));
        // Import mode opens the file so its pages and content streams can be read.
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var text = new StringBuilder();
        foreach (var page in document.Pages)
        {
            // ReadContent parses a page's content stream into operator objects, which Collect
            // walks.
            Collect(ContentReader.ReadContent(page), text);
        }
        return text.ToString();

        static void Collect(CObject item, StringBuilder text)
        {
            switch (item)
            {
                // Only text-showing operators are read; their operands hold the strings. A space
                // is added after each one so that text from separate operators does not run
                // together.
                case COperator op when op.OpCode.OpCodeName is OpCodeName.Tj or OpCodeName.TJ:
                    Collect(op.Operands, text);
                    text.Append(' ');
                    break;
                case CSequence sequence:
                    // Sequences, such as the array of a TJ operator, are walked recursively.
                    // Numbers in them, such as kerning, fall through and are dropped, and so is
                    // any other object.
                    foreach (var child in sequence) Collect(child, text);
                    break;
                case CString s:
                    text.Append(s.Value);
                    break;
            }
        }
    }
}
