/*
 * Design-time factory for the world context, using its own SQLite file so it stays apart from the
 * save database.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BelveRo.Data;

/// <summary>See <see cref="SaveDbContextFactory"/> — the same hook, for the world.</summary>
internal sealed class WorldDbContextFactory : IDesignTimeDbContextFactory<WorldDbContext>
{
    /// <summary>
    /// Unlike the save context, the world context takes only the options.
    /// </summary>
    public WorldDbContext CreateDbContext(string[] args) => new(
        new DbContextOptionsBuilder<WorldDbContext>()
            .UseSqlite("Data Source=design-world.db")
            .Options);
}
