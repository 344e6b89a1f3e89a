/*
 * Opens the save database as a SQLite file at the configured save path, handing every new context
 * the same time provider.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>EF provisioning for the save DB.</summary>
public sealed class SaveContextFactory : IDbContextFactory<SaveDbContext>
{
    private readonly GamePaths paths;
    private readonly TimeProvider time;

    public SaveContextFactory(GamePaths paths, TimeProvider time) { this.paths = paths; this.time = time; }
    /// <summary>
    /// Every call builds a fresh context, which the caller owns and must dispose.
    /// </summary>
    public SaveDbContext CreateDbContext()
        => new(new DbContextOptionsBuilder<SaveDbContext>()
            .UseSqlite($"Data Source={paths.SaveDatabasePath}").Options, time);
}
