/*
 * Checks the database layer against real SQLite files: the migrated schema, a profile's round trip
 * through EF, the report's streaming save and its undoing, licence registration, and one
 * Permission notification. Each test works on its own temp folder. NewContext migrates the
 * database before handing back a context, and Scalar reads stored values through a separate
 * System.Data.SQLite connection, so a test sees what is on disk rather than what an EF context has
 * tracked. Dispose clears both libraries' connection pools before deleting the folder, so no
 * pooled connection keeps the file open.
 */
using System.Data.SQLite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging.Abstractions;
using NTFSPermissionsAuditor.Core;
using NTFSPermissionsAuditor.Database;
using NTFSPermissionsAuditor.Filters;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Utils;
using Xunit;
using Task = System.Threading.Tasks.Task;

namespace NTFSPermissionsAuditor.Tests;

/// <summary>
/// The database as the program uses it: the migrations App.cs applies, profiles through EF, the report's streaming
/// save through System.Data.SQLite and Report.LoadAsync, and the licence rows. Saved reports hold folders only: loading an
/// account builds a SecurityIdentifier, which Linux can't.
/// </summary>
public sealed class ModelsTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ntfspa-models-").FullName;
    /// <summary>
    /// EF's Microsoft.Data.Sqlite, the raw System.Data.SQLite reads and the streaming save all open
    /// the same file through this one string.
    /// </summary>
    private string DbLocation => "Data Source=" + Path.Combine(dir, "ntfspa.db");

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        SQLiteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    private SQLiteDbContext NewContext()
    {
        var db = new SQLiteDbContext(new DbContextOptionsBuilder<SQLiteDbContext>().UseSqlite(DbLocation).Options);
        // Migrate applies only pending migrations, so calling it on each new context is harmless
        // after the first.
        db.Database.Migrate();
        return db;
    }

    private T Scalar<T>(string sql, params (string, object)[] parameters)
    {
        using var conn = new SQLiteConnection(DbLocation);
        conn.Open();
        using var cmd = new SQLiteCommand(sql, conn);
        foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
        // The raw result goes through Convert.ChangeType, so a COUNT, which SQLite returns as a
        // 64-bit integer, can be asked for as long.
        return (T)Convert.ChangeType(cmd.ExecuteScalar(), typeof(T));
    }

    [Fact]
    public void Migrations_CreateTheTablesAndColumnsTheRawSqlUses()
    {
        // A context is created and disposed only to run the migrations before the raw checks.
        using (NewContext()) { }

        var expected = new Dictionary<string, string[]>
        {
            ["Reports"] = ["Id", "ProfileId", "State", "ReportCreated", "GetNestedGroupMembers"],
            ["Folders"] = ["Id", "ReportId", "Name", "Path", "Modified", "Owner", "OwnerEmail", "Inherited", "Type", "Depth", "ParentFolderID"],
            ["AccountData"] = ["Id", "ReportId", "SidValue", "DisplayName", "DomainNameNetBIOS", "DomainNameDNS", "AccountName", "Type", "Department",
                               "JobTitle", "Manager", "CannotFindSIDDetails", "Email", "NoGroupMembers", "Disabled", "Description", "GroupMembersString"],
            ["Permission"] = ["Id", "FolderId", "ReportId", "IsInherited", "Allow", "AppliesTo", "PermissionRights", "AccountDataId", "ParentGroupName"],
            ["SharePermissions"] = ["Id", "FolderId", "ReportId", "AccountDataId", "AccessLevel", "Allow"],
        };
        using var conn = new SQLiteConnection(DbLocation);
        conn.Open();
        foreach (var (table, columns) in expected)
        {
            var found = new List<string>();
            using var cmd = new SQLiteCommand($"PRAGMA table_info({table})", conn);
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) found.Add((string)reader["name"]);
            Assert.All(columns, c => Assert.Contains(c, found));
        }
    }

    [Fact]
    public void Profile_SavedAndReadBackWithTheIncludesCmdViewModelUses()
    {
        int id;
        using (var db = NewContext())
        {
            // The new filter group is saved with the profile, which gets its FilterGroupID from
            // it.
            var profile = new Profile { Name = "Shares", UseAltCredentials = true, AltUsername = @"CONTOSO\audit", AltPassword = "S3cret!", BaseFilterGroup = new FilterGroup { Name = "Admins" } };
            profile.Directories.Add(new DirectoryItem { DirectoryPath = @"\\srv\data", IsSelected = true });
            profile.ExcludedItems.Add(new ExcludeItem(ExcludeItem.ExcludeType.DirectoryName, "Temp"));
            profile.ExcludedItems.Add(new ExcludeItem(ExcludeItem.ExcludeType.PrincipalAccountName, @"CONTOSO\svc", "S-1-5-21-1-2-3-1001"));
            db.Profiles.Add(profile);
            db.SaveChanges();
            id = profile.Id;
        }

        // the password is stored encrypted
        Assert.NotEqual("S3cret!", Scalar<string>("SELECT AltPassword FROM Profiles WHERE Id = @id", ("@id", id)));

        // A second context reads the rows back, so nothing comes from the first context's tracked
        // objects.
        using (var db = NewContext())
        {
            var loaded = db.Profiles
                .Include(x => x.Directories)
                .Include(x => x.ExcludedItems)
                .Include(x => x.BaseFilterGroup)
                .Include(x => x.BaseFilterGroup.FilterItems)
                .Single(x => x.Id == id);
            // The password is decrypted again on load.
            Assert.Equal("S3cret!", loaded.AltPassword);
            Assert.Equal(@"\\srv\data", Assert.Single(loaded.Directories).DirectoryPath);
            // Sorted so the comparison doesn't depend on the order the excludes load in.
            Assert.Equal([ExcludeItem.ExcludeType.DirectoryName, ExcludeItem.ExcludeType.PrincipalAccountName], loaded.ExcludedItems.Select(x => x.Type).Order());
            Assert.Equal("S-1-5-21-1-2-3-1001", loaded.ExcludedItems.Single(x => x.Type == ExcludeItem.ExcludeType.PrincipalAccountName).SidValue);
            // The group's ToString gives its name.
            Assert.Equal("Admins", loaded.BaseFilterGroup.ToString());
            Assert.Equal(loaded.BaseFilterGroup.Id, loaded.FilterGroupID);
        }
    }

    /// <summary>
    /// A root's Name is its whole path, and a child's is the part after the last backslash.
    /// Children get their parent's Depth plus one and Inherited true. Modified carries 123
    /// milliseconds, which the load test expects to get back intact.
    /// </summary>
    private static Folder NewFolder(string path, Folder parent) => new()
    {
        Name = parent == null ? path : path[(path.LastIndexOf('\\') + 1)..], Path = path, ParentFolder = parent, Depth = parent == null ? 0 : parent.Depth + 1,
        Owner = @"BUILTIN\Administrators", Inherited = parent != null, Modified = new DateTime(2024, 5, 6, 7, 8, 9, 123)
    };

    [Fact]
    public async Task StreamingSave_WritesTheReportAndLoadAsyncReadsItsFolderTreeBack()
    {
        using var db = NewContext();
        // GetNestedGroupMembers set on the profile is what the saved report is checked to carry.
        db.Profiles.Add(new Profile { Name = "Shares", GetGroupMembers = true, GetNestedGroupMembers = true });
        db.SaveChanges();
        var profile = db.Profiles.Single();

        // as Generator drives it: each root with parent -10, children under their parent's Id, the state when done
        var report = new Report { Profile = profile, State = Report.ReportState.Saving };
        // The streaming save works from the connection string, apart from the EF context.
        report.BeginStreamingSave(DbLocation);
        var root = NewFolder(@"C:\Data", null);
        root.OwnerEmail = "owner@contoso.com";
        // Persisting gives the folder its database Id, which the children below use as their
        // parent.
        report.PersistFolderStreaming(root, -10);
        // the program's other writers go on meanwhile (a setting saved on the program's own context)
        var watch = System.Diagnostics.Stopwatch.StartNew();
        new UserSettingsHelper(NullLogger<UserSettingsHelper>.Instance, db).AutoUpdateCheck = false;
        // The setting's save, made on the EF context while the streaming save is open, must finish
        // within ten seconds.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        var share = NewFolder(@"D:\Public", null);
        report.PersistFolderStreaming(share, -10);
        var finance = NewFolder(@"C:\Data\Finance", root);
        var hr = NewFolder(@"C:\Data\HR", root);
        // The two children are persisted from parallel threads, so their write order isn't fixed,
        // yet they still load back as Finance, then HR.
        Parallel.ForEach(new[] { hr, finance }, f => report.PersistFolderStreaming(f, root.Id));
        // NewFolder sets no Type, so each folder is marked Complete here, and that is what loads
        // back.
        foreach (var f in new[] { finance, hr, root, share }) report.UpdateFolderTypeStreaming(f.Id, Folder.FolderType.Complete);
        // Finishing writes the final state onto the report row.
        report.FinishStreamingSave(Report.ReportState.Done);

        // AsNoTracking reads the row from the file rather than from anything the context has
        // tracked.
        var saved = db.Reports.AsNoTracking().Include(x => x.Profile).Single(x => x.Id == report.Id);
        Assert.Equal((Report.ReportState.Done, profile.Id, true, report.ReportCreated),
                     (saved.State, saved.Profile.Id, saved.GetNestedGroupMembers, saved.ReportCreated));
        // CmdViewModel's root owner query (it takes the first root)
        Assert.Equal("owner@contoso.com", Scalar<string>("SELECT OwnerEmail FROM Folders WHERE ReportId = @reportId AND ParentFolderID IS NULL LIMIT 1", ("@reportId", report.Id)));

        // ReportViewModel reads the saved report back (no permissions: loading accounts needs a SecurityIdentifier)
        var loaded = await Report.LoadAsync(report.Id, DbLocation);
        Assert.Equal((Report.ReportState.Done, profile.Id, true, report.ReportCreated),
                     (loaded.State, loaded.ProfileId, loaded.GetNestedGroupMembers, loaded.ReportCreated));
        // Roots come back in order with Inherited false, and the share, never given an email, has
        // a null OwnerEmail.
        Assert.Equal([(@"C:\Data", @"C:\Data", "owner@contoso.com", false), (@"D:\Public", @"D:\Public", null, false)],
                     loaded.FolderTree.Select(x => (x.Name, x.Path, x.OwnerEmail, x.Inherited)));
        var loadedRoot = loaded.FolderTree[0];
        Assert.Equal([("Finance", @"C:\Data\Finance", 1), ("HR", @"C:\Data\HR", 1)], loadedRoot.ChildFolders.Select(x => (x.Name, x.Path, x.Depth)));
        // Loading rebuilds the ParentFolder links, not only the ChildFolders lists.
        Assert.All(loadedRoot.ChildFolders, x => Assert.Same(loadedRoot, x.ParentFolder));
        Assert.All(loadedRoot.ChildFolders.Append(loadedRoot), x => Assert.Equal((@"BUILTIN\Administrators", Folder.FolderType.Complete, (DateTime?)new DateTime(2024, 5, 6, 7, 8, 9, 123), report.Id),
                                                                                   (x.Owner, x.Type, x.Modified, x.ReportId)));
        Assert.All(loadedRoot.ChildFolders, x => Assert.True(x.Inherited));
    }

    [Fact]
    public void AbortStreamingSave_LeavesNothingAndCanBeCalledAgain()
    {
        using var db = NewContext();
        var profile = new Profile { Name = "Shares" };
        db.Profiles.Add(profile);
        db.SaveChanges();
        var report = new Report { Profile = profile, State = Report.ReportState.Saving };
        // Aborting before anything was begun doesn't throw.
        report.AbortStreamingSave();
        report.BeginStreamingSave(DbLocation);
        var root = NewFolder(@"C:\Data", null);
        // The root carries a permission with an account, so rows could also land in Permission and
        // AccountData, which the count below includes.
        root.FolderPermissions.Add(new Permission(new AccountData { SidValue = "S-1-1-0", AccountName = "Everyone" }));
        report.PersistFolderStreaming(root, -10);
        // a setting's save waits for the piece with the folder to be committed
        new UserSettingsHelper(NullLogger<UserSettingsHelper>.Instance, db).AutoUpdateCheck = false;
        report.PersistFolderStreaming(NewFolder(@"D:\Public", null), -10);
        // Aborting removes everything written, including the piece the setting's save waited for,
        // and a second abort doesn't throw.
        report.AbortStreamingSave();
        report.AbortStreamingSave();

        Assert.Equal(0, Scalar<long>("SELECT (SELECT COUNT(*) FROM Reports) + (SELECT COUNT(*) FROM Folders) + (SELECT COUNT(*) FROM Permission) + (SELECT COUNT(*) FROM AccountData)"));
        // Once aborted, the save has to be begun again before another folder is persisted.
        Assert.Throws<InvalidOperationException>(() => report.PersistFolderStreaming(NewFolder(@"C:\Other", null), -10));
    }

    [Theory]
    [InlineData("not a licence key")]
    [InlineData("VFJJQUw9MTtFWFA9MjA5OTAxMDE=|c2lnbmF0dXJl")] // TRIAL=1;EXP=20990101 with a made-up signature
    public void License_FreeRegistersAndABadKeyIsRefused(string key)
    {
        using var db = NewContext();
        var license = new LicenseHelper(NullLogger<LicenseHelper>.Instance, db);
        // The Free registration succeeds first, so the refused key is tried over an existing
        // licence.
        Assert.True(license.RegisterFree().Ok);

        Assert.False(license.RegisterLicense(key).Ok);

        // The refused key leaves the Free licence in place and writes no row of its own, so
        // FreeKey is the only setting stored.
        var info = license.GetLicenseInfo();
        Assert.Equal((LicenseInfo.LicenseMode.Free, true), (info.Mode, info.HaveLicenseData));
        Assert.Equal([UserSetting.Option.FreeKey], db.UserSettings.AsNoTracking().Select(x => x.Id).ToList());
    }

    // A filter sets FilterState on the displayed permission rows; the report grid binds their colour to ForeGroundColor
    [Fact]
    public void Permission_FilterStateChangeNotifiesForeGroundColor()
    {
        var permission = new Permission(new AccountData());
        var changed = new List<string?>();
        permission.PropertyChanged += (_, e) => changed.Add(e.PropertyName);

        // Setting the state raises PropertyChanged for ForeGroundColor as well, and the colour
        // becomes the shared dark-gray brush instance.
        permission.FilterState = FilterItem.FilterStates.DoesNotMatch;

        Assert.Contains(nameof(Permission.ForeGroundColor), changed);
        Assert.Same(Permission.ColorBrushDarkGray, permission.ForeGroundColor);
    }
}
