/*
 * Defines the Entity Framework Core context for the local SQLite database, with one set per stored
 * model. It also defines a design-time factory that builds the context with a fixed connection
 * string, outside the application's own setup.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using NTFSPermissionsAuditor.Models;
using NTFSPermissionsAuditor.Filters;
using Task = NTFSPermissionsAuditor.Models.Task;

namespace NTFSPermissionsAuditor.Database;

public class SQLiteDbContext : DbContext
{
    public DbSet<Profile> Profiles { get; set; }
    public DbSet<UserSetting> UserSettings { get; set; }
    public DbSet<FilterGroup> FilterGroups { get; set; }
    public DbSet<Task> Tasks { get; set; }
    public DbSet<Report> Reports { get; set; }
    public DbSet<Folder> Folders { get; set; }
    public DbSet<TaskHistoryItem> TaskHistory { get; set; }
    public DbSet<SharePermission> SharePermissions { get; set; }
    /// <summary>
    /// The options are typed to this base class so that the read-only subclass can pass the same
    /// options object through its constructor.
    /// </summary>
    public SQLiteDbContext([NotNull] DbContextOptions<SQLiteDbContext> options) : base(options)
    {
       
    }
}

/// <summary>
/// Entity Framework tooling uses this factory at design time; the relative data source resolves
/// against the tool's working directory.
/// </summary>
class SQLiteDbContextFactory : IDesignTimeDbContextFactory<SQLiteDbContext>
{
    public SQLiteDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SQLiteDbContext>();
        optionsBuilder.UseSqlite("Data Source=ntfspermissionsauditor.db");
        return new SQLiteDbContext(optionsBuilder.Options);
    }
}
