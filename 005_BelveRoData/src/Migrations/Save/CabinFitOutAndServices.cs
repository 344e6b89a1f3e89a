/*
 * Undoes a schema change when this migration is rolled back: it drops two whole tables, then
 * removes added columns from Trips, TripLegs, FlightLogs, AircraftTypes and Aircraft. Each call
 * names its table explicitly, so the order of the column drops does not change the result.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

/// <inheritdoc />
[DbContext(typeof(SaveDbContext))]
[Migration("20261104052030_CabinFitOutAndServices")]
public partial class CabinFitOutAndServices : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<int>(
            name: "FlightsSinceClean",
            table: "Aircraft",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<bool>(
            name: "ExecutiveLayout",
            table: "Aircraft",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<bool>(
            name: "CleanWhenDue",
            table: "Aircraft",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<string>(
            name: "ExecutiveSeatsSource",
            table: "AircraftTypes",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "ExecutiveSeats",
            table: "AircraftTypes",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<double>(
            name: "UncleanCabinPenalty",
            table: "FlightLogs",
            type: "REAL",
            nullable: false,
            defaultValue: 0.0);

        migrationBuilder.AddColumn<int>(
            name: "FlightsSinceClean",
            table: "FlightLogs",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<string>(
            name: "TailCabinJson",
            table: "TripLegs",
            type: "TEXT",
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "ArrivalFboId",
            table: "TripLegs",
            type: "TEXT",
            maxLength: 64,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<double>(
            name: "WifiCoveredPercent",
            table: "Trips",
            type: "REAL",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "RequestResultsJson",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "IsWorkingFlight",
            table: "Trips",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.CreateTable(
            name: "LegServices",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                Catering = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                Champagne = table.Column<bool>(type: "INTEGER", nullable: false),
                ChargedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ClientPays = table.Column<decimal>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Cost = table.Column<decimal>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                LegId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_LegServices", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_LegServices_LegId_Kind",
            table: "LegServices",
            columns: new[] { "LegId", "Kind" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_LegServices_TripId",
            table: "LegServices",
            column: "TripId");

        migrationBuilder.CreateTable(
            name: "AircraftOptions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                InstalledUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Item = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                NextFeeUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                PricePaid = table.Column<decimal>(type: "TEXT", nullable: false),
                PlanRunning = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AircraftOptions", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_AircraftOptions_AircraftId_Item",
            table: "AircraftOptions",
            columns: new[] { "AircraftId", "Item" },
            unique: true,
            filter: "\"DeletedUtc\" IS NULL");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping a table discards every row in it, so rolling back loses that data, and running
        // Up again recreates the table empty.
        migrationBuilder.DropTable(
            name: "AircraftOptions");

        migrationBuilder.DropTable(
            name: "LegServices");

        // Column drops discard the stored values for every existing row in the named table.
        migrationBuilder.DropColumn(
            name: "IsWorkingFlight",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "RequestResultsJson",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "WifiCoveredPercent",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "ArrivalFboId",
            table: "TripLegs");

        migrationBuilder.DropColumn(
            name: "TailCabinJson",
            table: "TripLegs");

        // FlightsSinceClean also exists on Aircraft; each drop names its own table, so both
        // columns are removed separately.
        migrationBuilder.DropColumn(
            name: "FlightsSinceClean",
            table: "FlightLogs");

        migrationBuilder.DropColumn(
            name: "UncleanCabinPenalty",
            table: "FlightLogs");

        migrationBuilder.DropColumn(
            name: "ExecutiveSeats",
            table: "AircraftTypes");

        migrationBuilder.DropColumn(
            name: "ExecutiveSeatsSource",
            table: "AircraftTypes");

        migrationBuilder.DropColumn(
            name: "CleanWhenDue",
            table: "Aircraft");

        migrationBuilder.DropColumn(
            name: "ExecutiveLayout",
            table: "Aircraft");

        migrationBuilder.DropColumn(
            name: "FlightsSinceClean",
            table: "Aircraft");
    }
}
