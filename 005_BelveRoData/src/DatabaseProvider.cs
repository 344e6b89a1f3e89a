/*
 * Extension method that tells whether a context's database runs on the PostgreSQL provider, by
 * comparing the provider name EF Core reports.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BelveRo.Data;

/// <summary>
/// Tells which database provider a context is running on.
/// </summary>
public static class DatabaseProvider
{
    /// <summary>The <see cref="DatabaseFacade.ProviderName"/> of the PostgreSQL provider.</summary>
    public const string PostgresName = "Npgsql.EntityFrameworkCore.PostgreSQL";

    /// <summary>
    /// This is an exact string match, so any other provider, including SQLite, gives false.
    /// </summary>
    public static bool IsPostgres(this DatabaseFacade database)
        => database.ProviderName == PostgresName;
}
