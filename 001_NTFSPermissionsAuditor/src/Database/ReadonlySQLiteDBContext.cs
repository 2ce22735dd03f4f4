/*
 * Subclasses the SQLite context so that the synchronous SaveChanges throws instead of writing,
 * while reads through the inherited sets still work.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;

namespace NTFSPermissionsAuditor.Database;

public class ReadonlySQLiteDBContext : SQLiteDbContext
{
    public ReadonlySQLiteDBContext([NotNull] DbContextOptions<SQLiteDbContext> options) : base(options)
    {
        
    }

    public override int SaveChanges() 
    {
        throw new InvalidOperationException("This context is read-only.");
    }
}
