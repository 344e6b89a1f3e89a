/*
 * Holds a private factory that opens a fresh world database context from one fixed set of options
 * per call.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;

namespace BelveRo.Data;

public static partial class AirportList
{
    private sealed class OneFactory : IDbContextFactory<WorldDbContext>
    {
        private readonly DbContextOptions<WorldDbContext> options;

        public OneFactory(DbContextOptions<WorldDbContext> options) { this.options = options; }
        public WorldDbContext CreateDbContext() => new(options);
    }
}
