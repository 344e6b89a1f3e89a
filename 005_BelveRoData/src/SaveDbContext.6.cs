/*
 * Maps the save game's entities onto SQLite through EF Core's fluent model, which EF Core builds
 * from OnModelCreating once and reuses. One entity builder per type sets string column sizes,
 * composite keys, secondary indexes, filtered indexes and the relationships from trip legs to
 * flight logs and from projects to clients. Every index answers a particular read, so a new query
 * shape may need a new index here and a migration to match. Anything not configured here keeps EF
 * Core's naming and key conventions.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.ModelScans;
using BelveRo.Core.News;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class SaveDbContext(DbContextOptions<SaveDbContext> options) : DbContext(options)
{
    /// <summary>
    /// Each block only refines one entity; the order of blocks makes no difference to the model.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<WorldSecretRow>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
        });
        modelBuilder.Entity<SimSecretRow>(e =>
        {
            // Same single-row pattern as the world row: the caller chooses Id and nothing
            // generates it.
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
        });
    }
}
