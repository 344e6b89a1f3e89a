/*
 * Design-time factory that builds a save context on a SQLite file, so EF tooling such as
 * migrations can run without the application.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;

namespace BelveRo.Data;

/// <summary>
/// Lets design-time EF tooling create the context with no application running. The database name
/// below only has to be something EF can open.
/// </summary>
internal sealed class SaveDbContextFactory : IDesignTimeDbContextFactory<SaveDbContext>
{
    /// <summary>
    /// Passes null as the second constructor argument. The relative file name resolves against the
    /// directory the tooling runs in.
    /// </summary>
    public SaveDbContext CreateDbContext(string[] args) => new(
        new DbContextOptionsBuilder<SaveDbContext>()
            .UseSqlite("Data Source=design-save.db")
            .Options,
        null);
}
