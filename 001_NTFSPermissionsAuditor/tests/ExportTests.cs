using System.Text;
using System.Xml.Linq;
using ClosedXML.Excel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Export;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.Tests;

/// <summary>
/// ExportGenerator as ReportViewModel and CmdViewModel call it (Init/InitChanges, then Export/ExportChangeReport),
/// each written file read back. Reports hold folders only: a Permission can't be created on Linux.
/// </summary>
public sealed class ExportTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ntfspa-export-").FullName;
    private readonly SQLiteDbContext db;
    private readonly UserSettingsHelper settings;

    public ExportTests()
    {
        db = new SQLiteDbContext(new DbContextOptionsBuilder<SQLiteDbContext>().UseSqlite("Data Source=" + Path.Combine(dir, "ntfspa.db")).Options);
        db.Database.Migrate();
        settings = new UserSettingsHelper(NullLogger<UserSettingsHelper>.Instance, db);
    }

    public void Dispose()
    {
        db.Dispose();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    // The file types the save dialogs of ReportViewModel offer
    private static readonly Dictionary<ExportFormats, string> Extensions = new()
    {
        [ExportFormats.Excel] = "xlsx", [ExportFormats.CSV] = "csv", [ExportFormats.HTML] = "html", [ExportFormats.XML] = "xml", [ExportFormats.PDF] = "pdf"
    };

    private ExportGenerator NewGenerator() => new(NullLogger<ExportGenerator>.Instance, settings);

    private static Folder Dir(string path, params Folder[] children)
    {
        var folder = new Folder
        {
            Name = path[(path.LastIndexOf('\\') + 1)..], Path = path, Owner = @"BUILTIN\Administrators",
            Inherited = true, Modified = new DateTime(2024, 1, 1), Type = Folder.FolderType.Successful
        };
        foreach (var child in children)
        {
            child.ParentFolder = folder;
            folder.ChildFolders.Add(child);
        }
        return folder;
    }

    private static Report ReportOf(Folder root) => new() { Id = 1, ReportCreated = new DateTime(2024, 2, 1), FolderTree = { root } };

    // Old: C:\Data { Finance, Old }. New: c:\data with inheritance off and a new date { Finance with another owner, New }
    private static async Task<List<ReportChanges>> CompareAsync(Folder.FolderType oldRootType = Folder.FolderType.Successful)
    {
        var oldRoot = Dir(@"C:\Data", Dir(@"C:\Data\Finance"), Dir(@"C:\Data\Old"));
        oldRoot.Type = oldRootType;
        var newRoot = Dir(@"c:\data", Dir(@"C:\Data\Finance"), Dir(@"C:\Data\New"));
        newRoot.Inherited = false;
        newRoot.Modified = new DateTime(2024, 3, 1);
        newRoot.ChildFolders[0].Owner = @"CONTOSO\jane";
        return await new ReportComparator(NullLogger<ReportComparator>.Instance).CompareAsync(ReportOf(oldRoot), ReportOf(newRoot));
    }

    [Fact]
    public async Task Comparator_FindsFolderLevelChanges()
    {
        var changes = await CompareAsync();

        Assert.Equal(new[]
        {
            (ReportChanges.ChangeType.FolderInheritanceChanged, @"C:\Data"),
            (ReportChanges.ChangeType.FolderModifiedChanged, @"C:\Data"),
            (ReportChanges.ChangeType.FolderOwnerChanged, @"C:\Data\Finance"),
            (ReportChanges.ChangeType.FolderDeleted, @"C:\Data\Old"),
            (ReportChanges.ChangeType.FolderNew, @"C:\Data\New"),
        }, changes.Select(c => (c.Type, c.FolderPath)));
        Assert.Equal(@"Owner changed from BUILTIN\Administrators to CONTOSO\jane", changes[2].Changes);
    }

    [Theory]
    [InlineData(Folder.FolderType.Processing, false)]
    [InlineData(Folder.FolderType.Failed, false)]
    [InlineData(Folder.FolderType.Cancelled, false)]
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

        generator.InitChanges(changes.ToList(), path, CancellationToken.None, false);
        Assert.True(generator.ExportChangeReport(format));

        switch (format)
        {
            case ExportFormats.CSV:
                var lines = File.ReadAllLines(path);
                Assert.Equal("\"Change Type\",\"Path\",\"Changes\"", lines[0]);
                Assert.Equal(changes.Select(c => $"\"{c.TypeText}\",\"{c.FolderPath}\",\"{c.Changes}\""), lines.Skip(1));
                break;
            case ExportFormats.HTML:
                var html = File.ReadAllText(path);
                Assert.Contains("<th>Change Type</th>", html);
                Assert.Equal(changes.Count + 1, html.Split("<tr>").Length - 1);
                Assert.Contains(@"<td>C:\Data\Old</td>", html);
                break;
            case ExportFormats.XML:
                var xml = XDocument.Load(path);
                Assert.Equal(changes.Select(c => c.FolderPath), xml.Root!.Elements("change").Select(e => (string)e.Element("path")!));
                Assert.Equal("Directory added", (string)xml.Root.Elements("change").Last().Element("changetype")!);
                break;
            case ExportFormats.Excel:
                using (var book = new XLWorkbook(path))
                {
                    var sheet = book.Worksheet("Change Report");
                    Assert.Equal(new[] { "Change Type", "Path", "Changes" }, sheet.Row(1).Cells(1, 3).Select(c => c.GetString()));
                    Assert.Equal(changes.Count + 1, sheet.LastRowUsed()!.RowNumber());
                    Assert.Equal(changes.Select(c => c.FolderPath), Enumerable.Range(2, changes.Count).Select(r => sheet.Cell(r, 2).GetString()));
                }
                break;
            case ExportFormats.PDF:
                var text = PdfText(path);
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
        settings.ExportColumnSettings = "3";
        var report = ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance", Dir(@"C:\Data\Finance\2024")), Dir(@"C:\Data\HR")));
        var profile = new Profile { Directories = { new DirectoryItem { DirectoryPath = @"C:\Data", IsSelected = true } } };
        var path = Path.Combine(dir, "FolderPermissionReport." + Extensions[format]);
        var generator = NewGenerator();

        generator.Init(report, path, true, false, true, settings.ExportColumnSettings, CancellationToken.None, profile, "Data Source=" + Path.Combine(dir, "ntfspa.db"), false);
        Assert.True(generator.Export(format));

        switch (format)
        {
            case ExportFormats.CSV:
                var header = File.ReadAllLines(path)[0];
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
                Assert.Equal(new[] { @"C:\Data", @"C:\Data\Finance", @"C:\Data\Finance\2024", @"C:\Data\HR" }, folders.Descendants("folder").Select(f => (string)f.Element("path")!));
                Assert.Null(folders.Descendants("folder").First().Element("owner"));
                Assert.Equal("Local", (string)folders.Descendants("folder").First().Element("pathtype")!);
                break;
            case ExportFormats.Excel:
                using (var book = new XLWorkbook(path))
                {
                    var sheet = book.Worksheet("Folder View");
                    Assert.Equal("Directories:", sheet.Cell(1, 1).GetString());
                    Assert.Equal(@"C:\Data", sheet.Cell(1, 2).GetString());
                    var headerRow = sheet.Column(1).CellsUsed().First(c => c.GetString() == "Folder Name").Address.RowNumber;
                    Assert.Equal(new[] { "Folder Name", "Path", "Inheritance" }, sheet.Row(headerRow).Cells(1, 3).Select(c => c.GetString()));
                    Assert.True(sheet.Cell(headerRow, 1).Style.Font.Bold);
                }
                break;
            case ExportFormats.PDF:
                var text = PdfText(path);
                Assert.Contains("Folder View", text);
                Assert.Contains("Page 1 of 1", text);
                Assert.Contains("SID", text);
                break;
        }
    }

    // Excel + folder view + Pro + "split by top folder": one file per top folder, named after it; otherwise one file
    [Theory]
    [InlineData(true, new[] { "FolderPermissionReport_Finance.xlsx", "FolderPermissionReport_HR.xlsx" })]
    [InlineData(false, new[] { "FolderPermissionReport.xlsx" })]
    public void FolderView_Excel_SplitsByTopFolder(bool isProVersion, string[] expectedFiles)
    {
        settings.ExportSplitByTopFolder = true;
        settings.ExportIncludeMetadata = false;
        var report = ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance", Dir(@"C:\Data\Finance\2024")), Dir(@"C:\Data\HR")));
        var exportDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        var generator = NewGenerator();

        generator.Init(report, Path.Combine(exportDir, "FolderPermissionReport.xlsx"), true, false, isProVersion, null, CancellationToken.None, new Profile(), "", false);
        Assert.True(generator.Export(ExportFormats.Excel));

        Assert.Equal(expectedFiles, Directory.GetFiles(exportDir).Select(Path.GetFileName).Order());
        foreach (var file in Directory.GetFiles(exportDir))
        {
            using var book = new XLWorkbook(file);
            Assert.Equal("Folder Name", book.Worksheet("Folder View").Cell(1, 1).GetString());
        }
    }

    // ReportViewModel.DoExportNIS2ReportAsync: Init with neither view, then Export(NIS2ComplianceReport)
    [Fact]
    public void NIS2Report_CountsFoldersOfTheReport()
    {
        var report = ReportOf(Dir(@"C:\Data", Dir(@"C:\Data\Finance", Dir(@"C:\Data\Finance\2024")), Dir(@"C:\Data\HR")));
        var path = Path.Combine(dir, "NIS2_Compliance_Report.pdf");
        var generator = NewGenerator();

        generator.Init(report, path, false, false, true, null, CancellationToken.None, new Profile(), "", false);
        Assert.True(generator.Export(ExportFormats.NIS2ComplianceReport));

        var text = PdfText(path);
        Assert.Contains("NIS2 Compliance Report", text);
        Assert.Contains("Audit Period: 2024-02-01", text);
        Assert.Contains("Critical Infrastructure Folders: 3", text);
        Assert.Contains("Total Folders Audited: 4", text);
        Assert.Contains("Art. 21 - Access Control", text);
    }

    // The text shown by the Tj/TJ operators of every page
    private static string PdfText(string path)
    {
        Assert.Equal("%PDF-", Encoding.ASCII.GetString(File.ReadAllBytes(path), 0, 5));
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var text = new StringBuilder();
        foreach (var page in document.Pages)
        {
            Collect(ContentReader.ReadContent(page), text);
        }
        return text.ToString();

        static void Collect(CObject item, StringBuilder text)
        {
            switch (item)
            {
                case COperator op when op.OpCode.OpCodeName is OpCodeName.Tj or OpCodeName.TJ:
                    Collect(op.Operands, text);
                    text.Append(' ');
                    break;
                case CSequence sequence:
                    foreach (var child in sequence) Collect(child, text);
                    break;
                case CString s:
                    text.Append(s.Value);
                    break;
            }
        }
    }
}
