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
