using System.Data.SQLite;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using NTFSPermissionsAuditor.Database;
using Profile = NTFSPermissionsAuditor.Models.Profile;
using DirectoryItem = NTFSPermissionsAuditor.Models.DirectoryItem;
using NTFSPermissionsAuditorCmd;

namespace NTFSPermissionsAuditor.Tests;

[CollectionDefinition(nameof(CmdTests), DisableParallelization = true)]
public class CmdTestsCollection { }

/// <summary>
/// The console program's start, called in-process: it finds its database through settings.json in the current
/// directory (the local application-data folder is pointed at an empty temp folder, so no userSettings.json of this
/// machine is read and nothing is written under the home folder), applies the migrations and runs CmdViewModel.
/// Console output, the current directory and XDG_DATA_HOME are process-wide, so these tests run alone.
/// The audit itself reads NTFS access rules and can't run here.
/// </summary>
[Collection(nameof(CmdTests))]
public sealed class CmdTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("ntfspa-cmd-").FullName;
    private readonly string oldDirectory = Directory.GetCurrentDirectory();
    private readonly string? oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    private readonly TextWriter oldOut = Console.Out;
    private readonly StringWriter output = new();

    public CmdTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "data"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(dir, "data"));
        File.WriteAllText(Path.Combine(dir, "settings.json"),
            "{ \"ConnectionStrings\": { \"SqliteConnection\": \"Data Source=" + Path.Combine(dir, "ntfspa.db") + "\" } }");
        Directory.SetCurrentDirectory(dir);
        Console.SetOut(output);
    }

    public void Dispose()
    {
        Console.SetOut(oldOut);
        Directory.SetCurrentDirectory(oldDirectory);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
        SqliteConnection.ClearAllPools();
        SQLiteConnection.ClearAllPools();
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task UnknownTaskId_FailsWithCannotBeFound()
    {
        int result = await Program.Main(["-t", "42"]);

        Assert.Equal(100, result);
        Assert.Contains("The task by ID=42 cannot be found in the database.", output.ToString());
        Assert.True(File.Exists(Path.Combine(dir, "ntfspa.db"))); // the database of settings.json, migrated
    }

    [Fact]
    public async Task ProfileWithoutSelectedDirectory_FailsAndIsRecordedInTaskHistory()
    {
        string dbLocation = "Data Source=" + Path.Combine(dir, "ntfspa.db");
        int taskId;
        using (var db = new SQLiteDbContext(new DbContextOptionsBuilder<SQLiteDbContext>().UseSqlite(dbLocation).Options))
        {
            db.Database.Migrate();
            var profile = new Profile { Name = "Shares" };
            profile.Directories.Add(new DirectoryItem { DirectoryPath = @"C:\Data", IsSelected = false });
            var task = new Models.Task { Name = "Nightly", Profile = profile };
            db.Tasks.Add(task);
            db.SaveChanges();
            taskId = task.Id;
        }

        int result = await Program.Main(["-t", taskId.ToString()]);

        Assert.Equal(100, result);
        Assert.Contains("No directories are selected in profile 'Shares'", output.ToString());
        using (var db = new SQLiteDbContext(new DbContextOptionsBuilder<SQLiteDbContext>().UseSqlite(dbLocation).Options))
            Assert.Contains("No directories are selected", Assert.Single(db.TaskHistory.Where(h => h.TaskId == taskId)).Errors);
    }

    [Theory]
    [InlineData("-d")]
    [InlineData("-t", "x")]
    public async Task MissingOrNonNumericTaskId_IsAUsageError(params string[] args)
    {
        int result = await Program.Main(args);

        Assert.NotEqual(0, result);
        Assert.Contains("Usage: NTFSPermissionsAuditorCmd -t <taskId> [-d]", output.ToString());
        Assert.False(File.Exists(Path.Combine(dir, "ntfspa.db")));
    }
}
