/*
 * Undoes the crew schema change in Down: it drops the two crew tables first, then the captain
 * columns on trips and flight logs, then four columns on the crew table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

/// <inheritdoc />
public partial class AiCrews : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Every stored duty and leg row is discarded here, since Down never copies it elsewhere.
        migrationBuilder.DropTable(
            name: "CrewDuties");

        migrationBuilder.DropTable(
            name: "CrewLegs");

        migrationBuilder.DropColumn(
            name: "CaptainId",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "CaptainId",
            table: "FlightLogs");

        // The four crew columns are dropped one at a time, and their values are lost with them.
        migrationBuilder.DropColumn(
            name: "ArrivesUtc",
            table: "Crew");

        migrationBuilder.DropColumn(
            name: "Handling",
            table: "Crew");

        migrationBuilder.DropColumn(
            name: "NightsAwayFromUtc",
            table: "Crew");

        migrationBuilder.DropColumn(
            name: "Role",
            table: "Crew");
    }
}
