using System.Data.SQLite;
using Microsoft.Data.Sqlite;
using NTFSPermissionsAuditorCmd;

namespace NTFSPermissionsAuditor.Tests;

[CollectionDefinition(nameof(CmdTests), DisableParallelization = true)]
public class CmdTestsCollection { }

/// <summary>
/// The console program's start, called in-process: it finds its database through settings.json in the current
/// directory (the local application-data folder is pointed at an empty temp folder, so no userSettings.json of this
/// machine is read and nothing is written under the home folder), applies the migrations and runs CmdViewModel.
/// Console output, the current directory and XDG_DATA_HOME are process-wide, so these tests run alone.
/// Not here: a task that is in the database (CmdViewModel reads it through EF, and Models.Task's constructor reads
/// WindowsIdentity.GetCurrent(), which throws on Linux), so neither the profile-without-directories failure nor the
/// audit itself can run here.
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
