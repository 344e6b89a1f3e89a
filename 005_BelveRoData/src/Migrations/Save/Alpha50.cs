/*
 * Reverses one schema update of the save database by queuing drop operations on the
 * MigrationBuilder. The DbContext and Migration attributes tie the class to SaveDbContext and to
 * its migration id, which EF Core records in its migrations history table to decide whether this
 * step applies. Down removes three whole tables first, then six indexes, and then columns from the
 * remaining tables, so every index is gone before any column it covers is dropped. No data is
 * copied or converted, so rolling back discards whatever the dropped tables and columns held.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261203021212_Alpha50")]
    public partial class Alpha50 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "Source",
                table: "AirportDisruptions",
                type: "TEXT",
                maxLength: 8,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NotamId",
                table: "AirportDisruptions",
                type: "TEXT",
                maxLength: 16,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "SecondReferralOwed",
                table: "ClientRelations",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "HeardBadUntilUtc",
                table: "ClientRelations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LookSecondary",
                table: "Companies",
                type: "TEXT",
                maxLength: 7,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LookPrimary",
                table: "Companies",
                type: "TEXT",
                maxLength: 7,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "LookChanges",
                table: "Companies",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<DateTime>(
                name: "LookChangedDayUtc",
                table: "Companies",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LogoMark",
                table: "Companies",
                type: "TEXT",
                maxLength: 24,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LogoInitials",
                table: "Companies",
                type: "TEXT",
                maxLength: 3,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "LogoFont",
                table: "Companies",
                type: "TEXT",
                maxLength: 32,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "DayEndsUtc",
                table: "Crew",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "Pilots",
                table: "CrewDuties",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<Guid>(
                name: "ReliefPilotId",
                table: "CrewLegs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "ReliefPilot2Id",
                table: "CrewLegs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "NetworkId",
                table: "Firms",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "IsHeadOffice",
                table: "Firms",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<DateTime>(
                name: "ReactionsMonthUtc",
                table: "MarketRegions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "OperatorsMonthUtc",
                table: "MarketRegions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "AirportWorkSampledUtc",
                table: "MarketRegions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "AirportWorkJson",
                table: "MarketRegions",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "PartnerUntilUtc",
                table: "OperatorRelations",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "MergedUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "MergedIntoId",
                table: "Operators",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "RestStops",
                table: "Trips",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<bool>(
                name: "QuickStops",
                table: "Trips",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "QueueProblem",
                table: "Trips",
                type: "TEXT",
                maxLength: 400,
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "PriceAgreed",
                table: "Trips",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<string>(
                name: "PlannedFuelStops",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "FuelStopAmount",
                table: "Trips",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<Guid>(
                name: "BookedFirstOfficerId",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "BookedCaptainId",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "AugmentedCrewAmount",
                table: "Trips",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.CreateIndex(
                name: "IX_Clients_HomeIcao",
                table: "Clients",
                column: "HomeIcao");

            migrationBuilder.CreateIndex(
                name: "IX_CrewLegs_ReliefPilotId",
                table: "CrewLegs",
                column: "ReliefPilotId");

            migrationBuilder.CreateIndex(
                name: "IX_CrewLegs_ReliefPilot2Id",
                table: "CrewLegs",
                column: "ReliefPilot2Id");

            migrationBuilder.CreateIndex(
                name: "IX_FboUses_CompanyId_FboId_AtUtc",
                table: "FboUses",
                columns: new[] { "CompanyId", "FboId", "AtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_Firms_NetworkId",
                table: "Firms",
                column: "NetworkId");

            migrationBuilder.CreateIndex(
                name: "IX_Trips_BookedCaptainId",
                table: "Trips",
                column: "BookedCaptainId");

            migrationBuilder.CreateTable(
                name: "TripReliefPilots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CrewMemberId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Seat = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TripReliefPilots", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_TripReliefPilots_CrewMemberId",
                table: "TripReliefPilots",
                column: "CrewMemberId");

            migrationBuilder.CreateIndex(
                name: "IX_TripReliefPilots_TripId_Seat",
                table: "TripReliefPilots",
                columns: new[] { "TripId", "Seat" },
                unique: true);

            migrationBuilder.CreateTable(
                name: "OperatorStations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Icao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    OpenedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    WeakMonths = table.Column<int>(type: "INTEGER", nullable: false),
                    ClosedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OperatorStations", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_OperatorStations_Icao",
                table: "OperatorStations",
                column: "Icao");

            migrationBuilder.CreateIndex(
                name: "IX_OperatorStations_OperatorId",
                table: "OperatorStations",
                column: "OperatorId");

            migrationBuilder.CreateTable(
                name: "OperatorReactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    SharePercent = table.Column<double>(type: "REAL", nullable: false),
                    TakeFactor = table.Column<double>(type: "REAL", nullable: false),
                    Routes = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                    StartsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Percent = table.Column<double>(type: "REAL", nullable: false),
                    Icao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    CrewMemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CrewName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    AnsweredUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OperatorReactions", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_OperatorReactions_CompanyId_Status",
                table: "OperatorReactions",
                columns: new[] { "CompanyId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_OperatorReactions_RegionId_Status",
                table: "OperatorReactions",
                columns: new[] { "RegionId", "Status" });
        }

        /// <summary>
        /// EF Core calls Down when the database is migrated to a point before this migration, and
        /// it runs the queued operations in the order they are added here.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(name: "OperatorReactions");
            migrationBuilder.DropTable(name: "OperatorStations");
            migrationBuilder.DropTable(name: "TripReliefPilots");
            // The indexes are dropped before the columns below. BookedCaptainId, NetworkId,
            // ReliefPilotId and ReliefPilot2Id lose their indexes here and their columns further
            // down. The FboUses and Clients indexes are removed while their columns stay.
            migrationBuilder.DropIndex(name: "IX_Trips_BookedCaptainId", table: "Trips");
            migrationBuilder.DropIndex(name: "IX_Firms_NetworkId", table: "Firms");
            migrationBuilder.DropIndex(name: "IX_FboUses_CompanyId_FboId_AtUtc", table: "FboUses");
            migrationBuilder.DropIndex(name: "IX_CrewLegs_ReliefPilot2Id", table: "CrewLegs");
            migrationBuilder.DropIndex(name: "IX_CrewLegs_ReliefPilotId", table: "CrewLegs");
            migrationBuilder.DropIndex(name: "IX_Clients_HomeIcao", table: "Clients");
            // Each column drop discards that column's values in every row, and the table's other
            // columns and rows are kept.
            migrationBuilder.DropColumn(name: "AugmentedCrewAmount", table: "Trips");
            migrationBuilder.DropColumn(name: "BookedCaptainId", table: "Trips");
            migrationBuilder.DropColumn(name: "BookedFirstOfficerId", table: "Trips");
            migrationBuilder.DropColumn(name: "FuelStopAmount", table: "Trips");
            migrationBuilder.DropColumn(name: "PlannedFuelStops", table: "Trips");
            migrationBuilder.DropColumn(name: "PriceAgreed", table: "Trips");
            migrationBuilder.DropColumn(name: "QueueProblem", table: "Trips");
            migrationBuilder.DropColumn(name: "QuickStops", table: "Trips");
            migrationBuilder.DropColumn(name: "RestStops", table: "Trips");
            migrationBuilder.DropColumn(name: "MergedIntoId", table: "Operators");
            migrationBuilder.DropColumn(name: "MergedUtc", table: "Operators");
            migrationBuilder.DropColumn(name: "PartnerUntilUtc", table: "OperatorRelations");
            migrationBuilder.DropColumn(name: "AirportWorkJson", table: "MarketRegions");
            migrationBuilder.DropColumn(name: "AirportWorkSampledUtc", table: "MarketRegions");
            migrationBuilder.DropColumn(name: "OperatorsMonthUtc", table: "MarketRegions");
            migrationBuilder.DropColumn(name: "ReactionsMonthUtc", table: "MarketRegions");
            migrationBuilder.DropColumn(name: "IsHeadOffice", table: "Firms");
            migrationBuilder.DropColumn(name: "NetworkId", table: "Firms");
            // These two relief pilot columns can be dropped only because their indexes were
            // removed near the start of this method.
            migrationBuilder.DropColumn(name: "ReliefPilot2Id", table: "CrewLegs");
            migrationBuilder.DropColumn(name: "ReliefPilotId", table: "CrewLegs");
            migrationBuilder.DropColumn(name: "Pilots", table: "CrewDuties");
            migrationBuilder.DropColumn(name: "DayEndsUtc", table: "Crew");
            migrationBuilder.DropColumn(name: "LogoFont", table: "Companies");
            migrationBuilder.DropColumn(name: "LogoInitials", table: "Companies");
            migrationBuilder.DropColumn(name: "LogoMark", table: "Companies");
            migrationBuilder.DropColumn(name: "LookChangedDayUtc", table: "Companies");
            migrationBuilder.DropColumn(name: "LookChanges", table: "Companies");
            migrationBuilder.DropColumn(name: "LookPrimary", table: "Companies");
            migrationBuilder.DropColumn(name: "LookSecondary", table: "Companies");
            migrationBuilder.DropColumn(name: "HeardBadUntilUtc", table: "ClientRelations");
            migrationBuilder.DropColumn(name: "SecondReferralOwed", table: "ClientRelations");
            migrationBuilder.DropColumn(name: "NotamId", table: "AirportDisruptions");
            migrationBuilder.DropColumn(name: "Source", table: "AirportDisruptions");
        }
    }
}
