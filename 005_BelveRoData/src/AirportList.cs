/*
 * Turns three CSV files into a standalone SQLite airport file, and later copies that file's
 * airports and runways into the app's store. BuildAsync parses the CSVs and writes them through
 * AirportStore into a fresh file with pooling off. It then switches that file to rollback
 * journaling and vacuums it so it ships as one compact file. LoadAsync migrates the store and
 * attaches the shipped file to the same open connection. It compares the count-and-newest-import
 * stamps of both sides, and when they differ it swaps both tables inside one transaction, using
 * only the columns the two schemas share; the attachment is detached on every exit.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;

namespace BelveRo.Data;

/// <summary>
/// Builds and loads the shipped airport list. Airports and runways are parsed
/// from OurAirports' CSV files into one SQLite file. That file is attached to
/// refresh the store's own list in place.
/// </summary>
public static partial class AirportList
{
    /// <summary>
    /// The shipped list file's name.
    /// </summary>
    public const string FileName = "airports.db";

    /// <summary>
    /// Builds the list from OurAirports' CSV files in
    /// <paramref name="ourAirportsFolder"/> and writes it to
    /// <paramref name="file"/>, replacing any file already there. Stamps every
    /// airport with <paramref name="asOfUtc"/>. Leaves the file compacted, in
    /// rollback-journal mode, with no pooled connection holding it.
    /// </summary>
    public static async Task<int> BuildAsync(string ourAirportsFolder, string file, DateTime asOfUtc, ILogger<AirportStore> logger, CancellationToken ct = default)
    {
        IReadOnlyList<Core.Domain.Airport> built;
        using (StreamReader airports = File.OpenText(Path.Combine(ourAirportsFolder, "airports.csv")))
        using (StreamReader runways = File.OpenText(Path.Combine(ourAirportsFolder, "runways.csv")))
        using (StreamReader radios = File.OpenText(Path.Combine(ourAirportsFolder, "airport-frequencies.csv")))
        {
            built = OurAirports.Parse(airports, runways, radios, asOfUtc);
        }
        // Deleting first means the build starts from a new file rather than writing into an older
        // list.
        if (File.Exists(file)) File.Delete(file);
        // With pooling off, disposing a context closes its connection, so once BuildAsync returns
        // nothing keeps the file open and it can be copied for shipping.
        DbContextOptions<WorldDbContext> options = new DbContextOptionsBuilder<WorldDbContext>()
            .UseSqlite($"Data Source={file};Pooling=False").Options;
        int count = await new AirportStore(new OneFactory(options), logger).ReplaceAllAsync(built, ct);
        // Pooling is off (set above), so no pooled connection holds the file.
        await using WorldDbContext db = new(options);
        // Rollback mode leaves only the single database file, with no WAL side files beside it;
        // VACUUM then rebuilds the file without free pages, shrinking it.
        await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode = DELETE", ct);
        await db.Database.ExecuteSqlRawAsync("VACUUM", ct);
        return count;
    }

    /// <summary>
    /// Loads the list from the file at <paramref name="file"/> in place of the
    /// store's own airports and runways. The store is migrated first.
    /// </summary>
    /// <returns><c>false</c> when the file is not there, or when it holds the
    /// same list as the store.</returns>
    public static async Task<bool> LoadAsync(IDbContextFactory<WorldDbContext> worldFactory, string file, ILogger logger, CancellationToken ct = default)
    {
        if (!File.Exists(file))
        {
            logger.LogWarning("No airport list at {File}: the airports on this PC stay as they are", file);
            return false;
        }
        await using WorldDbContext db = await worldFactory.CreateDbContextAsync(ct);
        // Migrating first makes sure main.Airports and main.Runways exist in the current schema
        // before their columns are compared with the shipped ones.
        await db.Database.MigrateAsync(ct);
        // ATTACH holds per connection, so the connection is opened here and stays open; every
        // later statement must run on this same connection to see the shipped schema.
        await db.Database.OpenConnectionAsync(ct);
        SqliteConnection connection = (SqliteConnection)db.Database.GetDbConnection();
        await ExecuteAsync(connection, "ATTACH DATABASE $file AS shipped", ct, ("$file", file));
        try
        {
            // The stamps are the change test: a list whose count or newest
            // as-of differs is a new list. Load wholly or not at all.
            string shipped = await StampAsync(connection, "shipped", ct);
            string here = await StampAsync(connection, "main", ct);
            // Example: both sides hold 4512 airports with the same newest ImportedUtc, so both
            // stamps read "4512 | " plus that value and nothing is copied. An empty table stamps
            // "0 | ", so an empty store always loads a non-empty list, while two empty sides count
            // as equal.
            if (shipped == here) return false;
            // Copy only the columns that both schemas have.
            string airportColumns = await CommonColumnsAsync(connection, "Airports", ct);
            string runwayColumns = await CommonColumnsAsync(connection, "Runways", ct);
            // If any statement below throws, the transaction is disposed uncommitted and rolls
            // back, so the store keeps its old list.
            await using DbTransaction tx = await connection.BeginTransactionAsync(ct);
            // Runways are deleted before airports and inserted after them, so no runway row is
            // ever present while its airports are missing.
            await ExecuteAsync(connection, "DELETE FROM main.Runways", ct);
            await ExecuteAsync(connection, "DELETE FROM main.Airports", ct);
            await ExecuteAsync(connection, $"INSERT INTO main.Airports ({airportColumns}) SELECT {airportColumns} FROM shipped.Airports", ct);
            await ExecuteAsync(connection, $"INSERT INTO main.Runways ({runwayColumns}) SELECT {runwayColumns} FROM shipped.Runways", ct);
            await tx.CommitAsync(ct);
            logger.LogInformation("Airport list loaded from {File}: {Shipped} (airports | as of), replacing {Here}", file, shipped, here);
            return true;
        }
        finally
        {
            // On every unwind: a connection left attached pins the file for
            // as long as it lives in the pool.
            await ExecuteAsync(connection, "DETACH DATABASE shipped", CancellationToken.None);
        }
    }

    /// <summary>
    /// A schema's stamp: its airport count, joined with the newest ImportedUtc.
    /// Identical lists therefore compare equal as strings.
    /// </summary>
    private static async Task<string> StampAsync(SqliteConnection connection, string schema, CancellationToken ct)
    {
        await using SqliteCommand command = connection.CreateCommand();
        // IFNULL turns an empty table's NULL maximum into an empty string, so the concatenation
        // never yields NULL and the cast below gets a string.
        command.CommandText = "SELECT COUNT(*) || ' | ' || IFNULL(MAX(ImportedUtc), '') FROM " + schema + ".Airports";
        object? stamp = await command.ExecuteScalarAsync(ct);
        return (string)stamp!;
    }

    /// <summary>
    /// The columns that both the list file and the store's own table have,
    /// quoted and in the store's definition order.
    /// </summary>
    private static async Task<string> CommonColumnsAsync(SqliteConnection connection, string table, CancellationToken ct)
    {
        async Task<List<string>> NamesAsync(string schema)
        {
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = $"SELECT name FROM pragma_table_info('{table}', '{schema}')";
            List<string> names = [];
            await using SqliteDataReader reader = await command.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) names.Add(reader.GetString(0));
            return names;
        }
        HashSet<string> shipped = [.. await NamesAsync("shipped")];
        // The result follows main's column order, and each name is double-quoted so names that are
        // SQL keywords still work in the INSERT.
        IEnumerable<string> common = (await NamesAsync("main")).Where(shipped.Contains)
            .Select(c => "\"" + c + "\"");
        return string.Join(", ", common);
    }

    /// <summary>Runs one statement with its parameters, as plain SQLite outside EF's query translation.</summary>
    private static async Task ExecuteAsync(SqliteConnection connection, string sql, CancellationToken ct, params (string Name, object Value)[] parameters)
    {
        await using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        foreach ((string name, object value) in parameters) command.Parameters.AddWithValue(name, value);
        await command.ExecuteNonQueryAsync(ct);
    }
}
