/*
 * Hands out save contexts over SQLite at the game's save path, each sharing the one time provider.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using BelveRo.Data.Efb;

namespace BelveRo.Data;

public sealed class SaveContextFactory(GamePaths paths, TimeProvider time) : IDbContextFactory<SaveDbContext>
{
 public SaveDbContext CreateDbContext() =>
 new(new DbContextOptionsBuilder<SaveDbContext>()
 .UseSqlite($"Data Source={paths.SaveDatabasePath}")
 .Options, time);
}
