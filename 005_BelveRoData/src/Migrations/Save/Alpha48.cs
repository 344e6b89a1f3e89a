/*
 * Undoes the schema changes of the Alpha48 save-database step when Entity Framework Core migrates
 * a saved game back past it. Down works in three phases: it drops whole tables, then indexes, then
 * the columns added to tables that stay. Indexes are removed before columns so that no index still
 * refers to a column at the moment that column is dropped. The remaining tables keep their rows
 * and lose only the values in the removed columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

public partial class Alpha48 : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Each DropTable deletes the table along with all its rows, so saved contacts, crew
        // training, FBO contracts, subcharters, tickets and the other listed data are gone after
        // the rollback.
        migrationBuilder.DropTable(name: "ClientContacts");

        migrationBuilder.DropTable(name: "CrewTrainings");

        migrationBuilder.DropTable(name: "FboContracts");

        migrationBuilder.DropTable(name: "FboUses");

        migrationBuilder.DropTable(name: "ModelSubmissions");

        migrationBuilder.DropTable(name: "OperatorFormerNames");

        migrationBuilder.DropTable(name: "PositioningPlans");

        migrationBuilder.DropTable(name: "SimModelAliases");

        migrationBuilder.DropTable(name: "Subcharters");

        migrationBuilder.DropTable(name: "TimeAgreements");

        migrationBuilder.DropTable(name: "TravelTickets");

        migrationBuilder.DropTable(name: "TypeAdditions");

        migrationBuilder.DropTable(name: "TypeFigureFills");

        // Several of these indexes sit on columns that stay, such as AcceptedUtc, and are dropped
        // only because this step created them.
        migrationBuilder.DropIndex(
            name: "IX_Trips_AcceptedUtc",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_CompanyId_Status",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_EventId",
            table: "Trips");

        // This index covers ForOperatorTripId, which is dropped further down, so the index has to
        // go first.
        migrationBuilder.DropIndex(
            name: "IX_Trips_ForOperatorTripId",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_Status_RegionId",
            table: "Trips");

        // Same ordering rule: SubcharterId loses its index here before the column itself is
        // removed below.
        migrationBuilder.DropIndex(
            name: "IX_Trips_SubcharterId",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_TakenUtc",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_WeatherCause_PostedUtc",
            table: "Trips");

        // NameKey on Operators, and later on Crew, are dropped as columns below, so their indexes
        // are cleared first.
        migrationBuilder.DropIndex(
            name: "IX_Operators_NameKey",
            table: "Operators");

        // Covers the OperatorId column that NewsItems loses further down.
        migrationBuilder.DropIndex(
            name: "IX_NewsItems_OperatorId_AtUtc",
            table: "NewsItems");

        migrationBuilder.DropIndex(
            name: "IX_LedgerEntries_CompanyId_TripId",
            table: "LedgerEntries");

        migrationBuilder.DropIndex(
            name: "IX_Crew_NameKey",
            table: "Crew");

        // Column removal starts here, once no index refers to any of these columns.
        migrationBuilder.DropColumn(name: "Industry", table: "Clients");

        // Trips loses nine columns in this run, including SubcharterId and ForOperatorTripId,
        // whose indexes are already gone.
        migrationBuilder.DropColumn(name: "ChangeFeeAmount", table: "Trips");

        migrationBuilder.DropColumn(name: "ForOperatorId", table: "Trips");

        migrationBuilder.DropColumn(name: "ForOperatorName", table: "Trips");

        migrationBuilder.DropColumn(name: "ForOperatorTripId", table: "Trips");

        migrationBuilder.DropColumn(name: "LatePromptedStop", table: "Trips");

        migrationBuilder.DropColumn(name: "LatePromptedUtc", table: "Trips");

        migrationBuilder.DropColumn(name: "LiftForCompanyId", table: "Trips");

        migrationBuilder.DropColumn(name: "SubcharterId", table: "Trips");

        migrationBuilder.DropColumn(name: "TimeCreditAmount", table: "Trips");

        migrationBuilder.DropColumn(name: "ArrivalStandJson", table: "TripLegs");

        migrationBuilder.DropColumn(name: "NameKey", table: "Operators");

        migrationBuilder.DropColumn(name: "OperatorId", table: "NewsItems");

        migrationBuilder.DropColumn(name: "OnTheHouse", table: "LegServices");

        // These four HangarRentals columns go together with the FboContracts and FboUses tables
        // dropped above.
        migrationBuilder.DropColumn(name: "FboId", table: "HangarRentals");

        migrationBuilder.DropColumn(name: "Kind", table: "HangarRentals");

        migrationBuilder.DropColumn(name: "NightlyRent", table: "HangarRentals");

        migrationBuilder.DropColumn(name: "NightsBilledThroughUtc", table: "HangarRentals");

        // Crew loses five columns, NameKey among them, with IX_Crew_NameKey already removed.
        migrationBuilder.DropColumn(name: "FormerName", table: "Crew");

        migrationBuilder.DropColumn(name: "NameKey", table: "Crew");

        migrationBuilder.DropColumn(name: "PayHeldUntilUtc", table: "Crew");

        migrationBuilder.DropColumn(name: "RenamedUtc", table: "Crew");

        migrationBuilder.DropColumn(name: "TrainingUntilUtc", table: "Crew");

        // Aircraft is the last table touched, losing its four parking and stand columns.
        migrationBuilder.DropColumn(name: "HangarOvernight", table: "Aircraft");

        migrationBuilder.DropColumn(name: "ParkedAtIcao", table: "Aircraft");

        migrationBuilder.DropColumn(name: "ParkedFboId", table: "Aircraft");

        migrationBuilder.DropColumn(name: "StandJson", table: "Aircraft");
    }
}
