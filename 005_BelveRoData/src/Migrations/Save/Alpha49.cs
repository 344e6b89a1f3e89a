/*
 * Reverses one schema step of the save database through Down alone. It drops eleven tables,
 * removes forty indexes from tables that stay, strips thirty-seven columns, and finally builds two
 * indexes on Trips. Nothing is shared between the steps, so their order is the only coupling: an
 * index must be gone before a column it covers is dropped, and the Trips indexes are built only
 * after Trips has its final shape. Rows in the dropped tables and values in the dropped columns
 * are lost when this runs.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Sqlite.Metadata;
using BelveRo.Data;

#pragma warning disable CA1814 // Migrations read better with concrete arrays.

namespace BelveRo.Data.Migrations.Save;

/// <inheritdoc />
public partial class Alpha49 : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Tables are dropped first. In SQLite, dropping a table also drops its own indexes, so
        // none of them needs its own DropIndex call further down.
        migrationBuilder.DropTable(name: "AgreementBids");

        migrationBuilder.DropTable(name: "JetCards");

        migrationBuilder.DropTable(name: "ManagementAgreements");

        migrationBuilder.DropTable(name: "OperatorDeals");

        migrationBuilder.DropTable(name: "OperatorRelationEvents");

        migrationBuilder.DropTable(name: "OperatorRelations");

        migrationBuilder.DropTable(name: "PassOnOffers");

        migrationBuilder.DropTable(name: "Roadshows");

        migrationBuilder.DropTable(name: "TravelAgreements");

        migrationBuilder.DropTable(name: "WorldRollMarks");

        migrationBuilder.DropTable(name: "WorldSecrets");

        // These four Trips indexes cover AgreementId, JetCardId, ManagementId and PassedOnById,
        // which are dropped below. SQLite's DROP COLUMN fails while an index still uses the
        // column, so these drops must come before those columns go.
        migrationBuilder.DropIndex(
            name: "IX_Trips_AgreementId",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_JetCardId",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_ManagementId",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_PassedOnById",
            table: "Trips");

        // PassOnAtUtc is also dropped below, so its index has to go first for the same reason.
        migrationBuilder.DropIndex(
            name: "IX_Trips_PassOnAtUtc",
            table: "Trips");

        // PostedUtc stays in Trips. Only this single-column index goes, and PostedUtc comes back
        // as the second key of the filtered index built at the end.
        migrationBuilder.DropIndex(
            name: "IX_Trips_PostedUtc",
            table: "Trips");

        // RoadshowId is dropped with the other Trips link columns, so its index goes here.
        migrationBuilder.DropIndex(
            name: "IX_Trips_RoadshowId",
            table: "Trips");

        // TripHappenings, OwnedFbos, Loans and HangarRentals keep every column in this step. These
        // drops only remove lookup paths; no row or value changes.
        migrationBuilder.DropIndex(
            name: "IX_TripHappenings_Choice_Judged",
            table: "TripHappenings");

        migrationBuilder.DropIndex(
            name: "IX_OwnedFbos_CompanyId_Held",
            table: "OwnedFbos");

        migrationBuilder.DropIndex(
            name: "IX_Loans_Status_NextDueUtc",
            table: "Loans");

        migrationBuilder.DropIndex(
            name: "IX_HangarRentals_Kind_EndedUtc",
            table: "HangarRentals");

        migrationBuilder.DropIndex(
            name: "IX_HangarRentals_Kind_NextPayUtc",
            table: "HangarRentals");

        // All three Firms indexes cover DealSignsUtc, ParentFirmId or FoldedUtc. Those columns are
        // dropped later, so the indexes must be removed before them.
        migrationBuilder.DropIndex(
            name: "IX_Firms_DealSignsUtc",
            table: "Firms");

        migrationBuilder.DropIndex(
            name: "IX_Firms_ParentFirmId",
            table: "Firms");

        migrationBuilder.DropIndex(
            name: "IX_Firms_RegionId_FoldedUtc",
            table: "Firms");

        // FboUses, FboContracts, EmptyLegOffers and CrewTrainings keep their columns. Only the
        // indexes are removed.
        migrationBuilder.DropIndex(
            name: "IX_FboUses_Kind_AtUtc",
            table: "FboUses");

        migrationBuilder.DropIndex(
            name: "IX_FboContracts_OfferedUtc",
            table: "FboContracts");

        migrationBuilder.DropIndex(
            name: "IX_FboContracts_Status",
            table: "FboContracts");

        migrationBuilder.DropIndex(
            name: "IX_EmptyLegOffers_Status",
            table: "EmptyLegOffers");

        migrationBuilder.DropIndex(
            name: "IX_CrewTrainings_Status_EndsUtc",
            table: "CrewTrainings");

        // LeavesUtc is the only Crew column in this list that is dropped later, so
        // IX_Crew_LeavesUtc is the drop the column step depends on. The other Crew indexes cover
        // columns that stay.
        migrationBuilder.DropIndex(
            name: "IX_Crew_ArrivesUtc",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_CompanyId_NoRole",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_Contract_Status",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_Handling",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_LeavesUtc",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_NextPayUtc",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_NightsAwayFromUtc",
            table: "Crew");

        migrationBuilder.DropIndex(
            name: "IX_Crew_PayHeldUntilUtc",
            table: "Crew");

        // Contracts, Companies, Clients, ClientContacts, AircraftRentals and AircraftOptions keep
        // all their columns. Their rows are untouched.
        migrationBuilder.DropIndex(
            name: "IX_Contracts_Status",
            table: "Contracts");

        migrationBuilder.DropIndex(
            name: "IX_Companies_FinanceCheckedUtc",
            table: "Companies");

        migrationBuilder.DropIndex(
            name: "IX_Clients_FirmId",
            table: "Clients");

        migrationBuilder.DropIndex(
            name: "IX_ClientContacts_Kind_Unjudged",
            table: "ClientContacts");

        migrationBuilder.DropIndex(
            name: "IX_ClientContacts_ReplyUtc",
            table: "ClientContacts");

        migrationBuilder.DropIndex(
            name: "IX_AircraftRentals_CompanyId_Open",
            table: "AircraftRentals");

        migrationBuilder.DropIndex(
            name: "IX_AircraftOptions_NextFeeUtc",
            table: "AircraftOptions");

        migrationBuilder.DropIndex(
            name: "IX_Aircraft_DeletedUtc",
            table: "Aircraft");

        migrationBuilder.DropIndex(
            name: "IX_Aircraft_DeliveryDueUtc",
            table: "Aircraft");

        // ManagedForClientId is dropped from Aircraft below, so this index must already be gone at
        // that point.
        migrationBuilder.DropIndex(
            name: "IX_Aircraft_ManagedForClientId",
            table: "Aircraft");

        migrationBuilder.DropIndex(
            name: "IX_Aircraft_RentedOutUntilUtc",
            table: "Aircraft");

        migrationBuilder.DropIndex(
            name: "IX_Aircraft_RentOutHourlyRate",
            table: "Aircraft");

        // Column drops begin only after every index above has been removed. Trips loses eleven
        // columns here, among them the five link columns and PassOnAtUtc whose indexes were
        // cleared at the top.
        migrationBuilder.DropColumn(
            name: "AgreementId",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "CallFailToldUtc",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "CallKeptUtc",
            table: "Trips");

        // Any owner-trip flag held in this column is discarded along with it.
        migrationBuilder.DropColumn(
            name: "IsOwnerTrip",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "JetCardId",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "ManagementId",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "PassOnAtUtc",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "PassOnReason",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "PassedOnById",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "PassedOnByName",
            table: "Trips");

        migrationBuilder.DropColumn(
            name: "RoadshowId",
            table: "Trips");

        // The two acquisition columns on Operators had no index in this list, so they can be
        // dropped directly.
        migrationBuilder.DropColumn(
            name: "AcquiredByCompanyId",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "AcquiredUtc",
            table: "Operators");

        // MarketRegions loses only FirmsMonthUtc.
        migrationBuilder.DropColumn(
            name: "FirmsMonthUtc",
            table: "MarketRegions");

        // Both LedgerEntries columns go. The ledger rows themselves remain.
        migrationBuilder.DropColumn(
            name: "AircraftId",
            table: "LedgerEntries");

        migrationBuilder.DropColumn(
            name: "MirrorOfId",
            table: "LedgerEntries");

        // Firms loses thirteen columns. DealSignsUtc, FoldedUtc and ParentFirmId can be dropped
        // only because their indexes were removed earlier.
        migrationBuilder.DropColumn(
            name: "DealBuyerFirmId",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "DealOpenedUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "DealSignsUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "Debt",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "DebtUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "FoldedUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "FoundedUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "Health",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "HealthSinceUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "ParentFirmId",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "People",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "PreferredHeldUntilUtc",
            table: "Firms");

        migrationBuilder.DropColumn(
            name: "SplitFromFirmId",
            table: "Firms");

        // LeavesUtc can be dropped here because IX_Crew_LeavesUtc is already gone.
        migrationBuilder.DropColumn(
            name: "CameWithOperatorId",
            table: "Crew");

        migrationBuilder.DropColumn(
            name: "LeavesUtc",
            table: "Crew");

        // ClientRelations loses its two columns. Neither had an index in this list.
        migrationBuilder.DropColumn(
            name: "CameWithOperatorId",
            table: "ClientRelations");

        migrationBuilder.DropColumn(
            name: "FirstCallUntilUtc",
            table: "ClientRelations");

        // ManagedForClientId depends on the earlier removal of IX_Aircraft_ManagedForClientId. The
        // other three Aircraft columns had no index in this list.
        migrationBuilder.DropColumn(
            name: "ManagedForClientId",
            table: "Aircraft");

        migrationBuilder.DropColumn(
            name: "ManagementId",
            table: "Aircraft");

        migrationBuilder.DropColumn(
            name: "PaidUsd",
            table: "Aircraft");

        migrationBuilder.DropColumn(
            name: "PaidUtc",
            table: "Aircraft");

        // Built after all Trips columns are dropped, so it is created against the table's final
        // layout. Status is a column this step leaves in place.
        migrationBuilder.CreateIndex(
            name: "IX_Trips_Status",
            table: "Trips",
            column: "Status");

        // This is a partial index. A trip whose WeatherCause is null has no entry in it. SQLite
        // can use the index only when a query's WHERE clause implies WeatherCause IS NOT NULL, for
        // example WeatherCause equal to one value together with a PostedUtc range. Entries are
        // sorted by WeatherCause first and by PostedUtc within each cause.
        migrationBuilder.CreateIndex(
            name: "IX_Trips_WeatherCause_PostedUtc",
            table: "Trips",
            columns: new[] { "WeatherCause", "PostedUtc" },
            filter: "\"WeatherCause\" IS NOT NULL");
    }
}
