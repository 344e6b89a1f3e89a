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
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "Role",
            table: "Crew",
            type: "TEXT",
            maxLength: 32,
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "NightsAwayFromUtc",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "Handling",
            table: "Crew",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<DateTime>(
            name: "ArrivesUtc",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CaptainId",
            table: "FlightLogs",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CaptainId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.CreateTable(
            name: "CrewLegs",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripLegId = table.Column<Guid>(type: "TEXT", nullable: false),
                Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                CaptainId = table.Column<Guid>(type: "TEXT", nullable: false),
                FirstOfficerId = table.Column<Guid>(type: "TEXT", nullable: true),
                Seed = table.Column<long>(type: "INTEGER", nullable: false),
                Phase = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                NextMomentUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                FromIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                ToIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                AlternateIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                DistanceNm = table.Column<double>(type: "REAL", nullable: false),
                AlternateNm = table.Column<double>(type: "REAL", nullable: false),
                CruiseKtas = table.Column<double>(type: "REAL", nullable: false),
                PlannedReportUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PlannedBlockOutUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PlannedTakeoffUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PlannedLandingUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PlannedBlockInUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PlannedFuelGal = table.Column<double>(type: "REAL", nullable: false),
                PlannedBurnGal = table.Column<double>(type: "REAL", nullable: false),
                ReportedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                BlockOutUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                TakeoffUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                LandingUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                BlockInUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ArrivalIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                DivertedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                FuelBlockOutGal = table.Column<double>(type: "REAL", nullable: true),
                GustyAtDeparture = table.Column<bool>(type: "INTEGER", nullable: false),
                StormAtDeparture = table.Column<bool>(type: "INTEGER", nullable: false),
                TouchdownFpm = table.Column<double>(type: "REAL", nullable: true),
                Bounces = table.Column<int>(type: "INTEGER", nullable: false),
                RideVerticalRmsG = table.Column<double>(type: "REAL", nullable: true),
                RideLateralRmsG = table.Column<double>(type: "REAL", nullable: true),
                SteepBankSeconds = table.Column<double>(type: "REAL", nullable: false),
                OverspeedSeconds = table.Column<double>(type: "REAL", nullable: false),
                WeatherHeldSinceUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                FlightLogId = table.Column<Guid>(type: "TEXT", nullable: true),
                DoneUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                Log = table.Column<string>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CrewLegs", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_CrewLegs_CaptainId",
            table: "CrewLegs",
            column: "CaptainId");

        migrationBuilder.CreateIndex(
            name: "IX_CrewLegs_FirstOfficerId",
            table: "CrewLegs",
            column: "FirstOfficerId");

        migrationBuilder.CreateIndex(
            name: "IX_CrewLegs_NextMomentUtc",
            table: "CrewLegs",
            column: "NextMomentUtc");

        migrationBuilder.CreateIndex(
            name: "IX_CrewLegs_TripId",
            table: "CrewLegs",
            column: "TripId");

        migrationBuilder.CreateTable(
            name: "CrewDuties",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CrewMemberId = table.Column<Guid>(type: "TEXT", nullable: false),
                StartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                EndUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                FlightHours = table.Column<double>(type: "REAL", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                OverLimitMinutes = table.Column<double>(type: "REAL", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CrewDuties", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_CrewDuties_CrewMemberId_EndUtc",
            table: "CrewDuties",
            columns: new[] { "CrewMemberId", "EndUtc" });
    }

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
