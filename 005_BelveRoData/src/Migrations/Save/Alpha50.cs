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
