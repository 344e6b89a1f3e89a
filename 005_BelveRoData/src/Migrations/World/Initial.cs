/*
 * Creates the world database as it stood before the first kept migration, so that a fresh file
 * migrates up to the current model: the later migrations then add their own tables, columns and
 * indexes in their order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.World
{
    /// <inheritdoc />
    [DbContext(typeof(WorldDbContext))]
    [Migration("20261021000000_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Keyed by ICAO code alone, so each airport has at most one demand weight row; there
            // is no foreign key to Airports, so a weight can exist for a code with no airport row.
            migrationBuilder.CreateTable(
                name: "AirportDemandWeights",
                columns: table => new
                {
                    Icao = table.Column<string>(type: "TEXT", nullable: false),
                    Weight = table.Column<double>(type: "REAL", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AirportDemandWeights", x => x.Icao);
                });

            // References Airports, which is created further down in this Up. SQLite only checks a
            // foreign key's parent table when rows change, not at CREATE TABLE, so this order
            // works as long as no rows are inserted before Airports exists.
            migrationBuilder.CreateTable(
                name: "AirportFrequencies",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AirportIcao = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    Mhz = table.Column<double>(type: "REAL", nullable: false)
                },
                constraints: table =>
                {
                    // The autoincrement annotation makes SQLite use AUTOINCREMENT on this integer
                    // key, so ids of deleted frequencies are not handed out again.
                    table.PrimaryKey("PK_AirportFrequencies", x => x.Id);
                    // Cascade means that deleting an airport row also deletes its frequency rows,
                    // but only on connections where SQLite's foreign key enforcement is on.
                    table.ForeignKey(
                        name: "FK_AirportFrequencies_Airports_AirportIcao",
                        column: x => x.AirportIcao,
                        principalTable: "Airports",
                        principalColumn: "Icao",
                        onDelete: ReferentialAction.Cascade);
                });

            // Holds one JSON text per ICAO code with the time it was read. Like the demand
            // weights, it has no foreign key to Airports.
            migrationBuilder.CreateTable(
                name: "AirportLayouts",
                columns: table => new
                {
                    Icao = table.Column<string>(type: "TEXT", nullable: false),
                    ReadUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Json = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AirportLayouts", x => x.Icao);
                });

            // The max lengths of 8, 64 and 4 are EF metadata only. The column type is plain TEXT,
            // and SQLite does not enforce a length on TEXT, so longer values are still stored.
            migrationBuilder.CreateTable(
                name: "Airports",
                columns: table => new
                {
                    Icao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    ElevationFt = table.Column<double>(type: "REAL", nullable: false),
                    ImportedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Latitude = table.Column<double>(type: "REAL", nullable: false),
                    Longitude = table.Column<double>(type: "REAL", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Region = table.Column<string>(type: "TEXT", maxLength: 4, nullable: false),
                    IsLarge = table.Column<bool>(type: "INTEGER", nullable: false),
                    Municipality = table.Column<string>(type: "TEXT", nullable: false),
                    Iata = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // This ICAO key is the principal column for the AirportFrequencies and Runways
                    // foreign keys. Changing its name or type means changing both of those
                    // constraints.
                    table.PrimaryKey("PK_Airports", x => x.Icao);
                });

            // Only Kind, EventId, CreatedBy and CreatedUtc are required; every other column may be
            // null. EventId is plain text with no foreign key to RealEvents, and it is indexed
            // further down for lookups by event.
            migrationBuilder.CreateTable(
                name: "EventCorrections",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    EventId = table.Column<string>(type: "TEXT", nullable: false),
                    WasName = table.Column<string>(type: "TEXT", nullable: true),
                    WasDay = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    WasAirport = table.Column<string>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: true),
                    AirportIcao = table.Column<string>(type: "TEXT", nullable: true),
                    LocalDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    EndLocalDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Tier = table.Column<string>(type: "TEXT", nullable: true),
                    Importance = table.Column<double>(type: "REAL", nullable: true),
                    Category = table.Column<int>(type: "INTEGER", nullable: true),
                    League = table.Column<string>(type: "TEXT", nullable: true),
                    Venue = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Country = table.Column<string>(type: "TEXT", nullable: true),
                    StartUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedBy = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    RemovedBy = table.Column<string>(type: "TEXT", nullable: true),
                    RemovedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The Guid key is stored in a TEXT column, as EF's SQLite provider stores
                    // Guids as text by default.
                    table.PrimaryKey("PK_EventCorrections", x => x.Id);
                });

            // PricePerUsGallon is a decimal in a TEXT column. EF's SQLite provider stores decimals
            // as text to keep their exact digits, so the value should not be compared or summed
            // numerically in raw SQL.
            migrationBuilder.CreateTable(
                name: "FuelBenchmarkPrices",
                columns: table => new
                {
                    Series = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    FetchedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PricePerUsGallon = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The composite key allows one price per series per date. For example, a
                    // second row for the same series and the same date fails the primary key
                    // rather than adding a duplicate.
                    table.PrimaryKey("PK_FuelBenchmarkPrices", x => new { x.Series, x.Date });
                });

            // One row per source name. The ETag and all three timestamps are nullable, so a row
            // can exist with no successful fetch recorded yet.
            migrationBuilder.CreateTable(
                name: "MarketDataFetches",
                columns: table => new
                {
                    Source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ETag = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    LastAttemptUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastModifiedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSuccessUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MarketDataFetches", x => x.Source);
                });

            // Both the date and the name are in the key, so two differently named holidays on the
            // same date in the same country can both be stored. The same name on the same date in
            // one country cannot be stored twice.
            migrationBuilder.CreateTable(
                name: "PublicHolidays",
                columns: table => new
                {
                    CountryCode = table.Column<string>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    LocalName = table.Column<string>(type: "TEXT", nullable: true),
                    IsNational = table.Column<bool>(type: "INTEGER", nullable: false),
                    FetchedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PublicHolidays", x => new { x.CountryCode, x.Date, x.Name });
                });

            // Source and SourceId are both required, but nothing here makes the pair unique, and
            // AirportIcao may be null with no foreign key. Uniqueness and airport matching rest on
            // the Id value alone.
            migrationBuilder.CreateTable(
                name: "RealEvents",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", nullable: false),
                    SourceId = table.Column<string>(type: "TEXT", nullable: false),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    League = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    StartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocalDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    EndLocalDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Venue = table.Column<string>(type: "TEXT", nullable: true),
                    City = table.Column<string>(type: "TEXT", nullable: true),
                    Country = table.Column<string>(type: "TEXT", nullable: true),
                    Latitude = table.Column<double>(type: "REAL", nullable: true),
                    Longitude = table.Column<double>(type: "REAL", nullable: true),
                    HomeTeam = table.Column<string>(type: "TEXT", nullable: true),
                    AwayTeam = table.Column<string>(type: "TEXT", nullable: true),
                    Stage = table.Column<string>(type: "TEXT", nullable: true),
                    Importance = table.Column<double>(type: "REAL", nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", nullable: true),
                    FetchedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The only constraint on this table is the text Id key. No index is created on
                    // StartUtc, LocalDate or AirportIcao in this migration.
                    table.PrimaryKey("PK_RealEvents", x => x.Id);
                });

            // Surface is stored as an INTEGER, and Lighted is a bool stored as INTEGER 0 or 1.
            // Designation is limited to 16 characters only in EF metadata, for the same reason as
            // the Airports lengths.
            migrationBuilder.CreateTable(
                name: "Runways",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AirportIcao = table.Column<string>(type: "TEXT", nullable: false),
                    Designation = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    HeadingTrue = table.Column<double>(type: "REAL", nullable: false),
                    Latitude = table.Column<double>(type: "REAL", nullable: false),
                    LengthFt = table.Column<double>(type: "REAL", nullable: false),
                    Longitude = table.Column<double>(type: "REAL", nullable: false),
                    Surface = table.Column<int>(type: "INTEGER", nullable: false),
                    WidthFt = table.Column<double>(type: "REAL", nullable: false),
                    Lighted = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Runways", x => x.Id);
                    // Like the frequencies, runways are deleted with their airport when foreign
                    // keys are enforced. Their key is also autoincremented, so removed runway ids
                    // are not reused.
                    table.ForeignKey(
                        name: "FK_Runways_Airports_AirportIcao",
                        column: x => x.AirportIcao,
                        principalTable: "Airports",
                        principalColumn: "Icao",
                        onDelete: ReferentialAction.Cascade);
                });

            // Start and End are DateOnly values stored as text. Nothing here checks that End falls
            // on or after Start.
            migrationBuilder.CreateTable(
                name: "SchoolBreaks",
                columns: table => new
                {
                    Id = table.Column<string>(type: "TEXT", nullable: false),
                    CountryCode = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Start = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    End = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    IsNationwide = table.Column<bool>(type: "INTEGER", nullable: false),
                    FetchedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SchoolBreaks", x => x.Id);
                });

            // Value is a decimal stored as text, like the fuel prices, and each key can hold only
            // one override.
            migrationBuilder.CreateTable(
                name: "TuningOverrides",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<decimal>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TuningOverrides", x => x.Key);
                });

            // All the indexes are created after every table exists. These foreign key columns are
            // not indexed automatically by SQLite, so the index serves lookups of frequencies by
            // airport.
            migrationBuilder.CreateIndex(
                name: "IX_AirportFrequencies_AirportIcao",
                table: "AirportFrequencies",
                column: "AirportIcao");

            // Latitude is the leading column, so the index helps queries that filter on latitude,
            // or on latitude and then longitude, but not on longitude alone.
            migrationBuilder.CreateIndex(
                name: "IX_Airports_Latitude_Longitude",
                table: "Airports",
                columns: new[] { "Latitude", "Longitude" });

            // Lets corrections be found by the event they name, even though EventId has no foreign
            // key behind it.
            migrationBuilder.CreateIndex(
                name: "IX_EventCorrections_EventId",
                table: "EventCorrections",
                column: "EventId");

            // Serves lookups of runways by airport and the cascade delete from Airports.
            migrationBuilder.CreateIndex(
                name: "IX_Runways_AirportIcao",
                table: "Runways",
                column: "AirportIcao");

            // Several breaks can share a country, so this index is not unique.
            migrationBuilder.CreateIndex(
                name: "IX_SchoolBreaks_CountryCode",
                table: "SchoolBreaks",
                column: "CountryCode");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table in SQLite also drops its indexes, so Down needs no separate
            // DropIndex calls.
            migrationBuilder.DropTable(
                name: "AirportDemandWeights");

            migrationBuilder.DropTable(
                name: "AirportFrequencies");

            migrationBuilder.DropTable(
                name: "AirportLayouts");

            // With foreign keys enforced, SQLite first deletes the rows of a dropped parent table.
            // Airports goes before Runways, so the cascade empties Runways first, and Runways is
            // then dropped below.
            migrationBuilder.DropTable(
                name: "Airports");

            migrationBuilder.DropTable(
                name: "EventCorrections");

            migrationBuilder.DropTable(
                name: "FuelBenchmarkPrices");

            migrationBuilder.DropTable(
                name: "MarketDataFetches");

            migrationBuilder.DropTable(
                name: "PublicHolidays");

            migrationBuilder.DropTable(
                name: "RealEvents");

            migrationBuilder.DropTable(
                name: "Runways");

            migrationBuilder.DropTable(
                name: "SchoolBreaks");

            // Down leaves an empty world database, so a later Up rebuilds every table from
            // scratch.
            migrationBuilder.DropTable(
                name: "TuningOverrides");
        }
    }
}
