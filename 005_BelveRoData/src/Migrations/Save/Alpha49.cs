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
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_Trips_WeatherCause_PostedUtc",
            table: "Trips");

        migrationBuilder.DropIndex(
            name: "IX_Trips_Status",
            table: "Trips");

        migrationBuilder.AddColumn<DateTime>(
            name: "PaidUtc",
            table: "Aircraft",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "PaidUsd",
            table: "Aircraft",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ManagementId",
            table: "Aircraft",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ManagedForClientId",
            table: "Aircraft",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "FirstCallUntilUtc",
            table: "ClientRelations",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CameWithOperatorId",
            table: "ClientRelations",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "LeavesUtc",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CameWithOperatorId",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "SplitFromFirmId",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "PreferredHeldUntilUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "People",
            table: "Firms",
            type: "INTEGER",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<Guid>(
            name: "ParentFirmId",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "HealthSinceUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "Health",
            table: "Firms",
            type: "TEXT",
            maxLength: 16,
            nullable: false,
            defaultValue: "Steady");

        migrationBuilder.AddColumn<DateTime>(
            name: "FoundedUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "FoldedUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "DebtUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<double>(
            name: "Debt",
            table: "Firms",
            type: "REAL",
            nullable: false,
            defaultValue: 0.0);

        migrationBuilder.AddColumn<DateTime>(
            name: "DealSignsUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "DealOpenedUtc",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "DealBuyerFirmId",
            table: "Firms",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "MirrorOfId",
            table: "LedgerEntries",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "AircraftId",
            table: "LedgerEntries",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "FirmsMonthUtc",
            table: "MarketRegions",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "AcquiredUtc",
            table: "Operators",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "AcquiredByCompanyId",
            table: "Operators",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "RoadshowId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PassedOnByName",
            table: "Trips",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "PassedOnById",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "PassOnReason",
            table: "Trips",
            type: "TEXT",
            maxLength: 32,
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "PassOnAtUtc",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ManagementId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "JetCardId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "IsOwnerTrip",
            table: "Trips",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<DateTime>(
            name: "CallKeptUtc",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "CallFailToldUtc",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "AgreementId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.CreateIndex(
            name: "IX_Aircraft_RentOutHourlyRate",
            table: "Aircraft",
            column: "RentOutHourlyRate",
            filter: "\"RentOutHourlyRate\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Aircraft_RentedOutUntilUtc",
            table: "Aircraft",
            column: "RentedOutUntilUtc",
            filter: "\"RentedOutTo\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Aircraft_ManagedForClientId",
            table: "Aircraft",
            column: "ManagedForClientId",
            filter: "\"ManagedForClientId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Aircraft_DeliveryDueUtc",
            table: "Aircraft",
            column: "DeliveryDueUtc",
            filter: "\"DeliveryDueUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Aircraft_DeletedUtc",
            table: "Aircraft",
            column: "DeletedUtc",
            filter: "\"DeletedUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_AircraftOptions_NextFeeUtc",
            table: "AircraftOptions",
            column: "NextFeeUtc",
            filter: "\"NextFeeUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_AircraftRentals_CompanyId_Open",
            table: "AircraftRentals",
            column: "CompanyId",
            filter: "\"EndedUtc\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ClientContacts_ReplyUtc",
            table: "ClientContacts",
            column: "ReplyUtc",
            filter: "\"Reply\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ClientContacts_Kind_Unjudged",
            table: "ClientContacts",
            column: "Kind",
            filter: "\"Result\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Clients_FirmId",
            table: "Clients",
            column: "FirmId");

        migrationBuilder.CreateIndex(
            name: "IX_Companies_FinanceCheckedUtc",
            table: "Companies",
            column: "FinanceCheckedUtc");

        migrationBuilder.CreateIndex(
            name: "IX_Contracts_Status",
            table: "Contracts",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_PayHeldUntilUtc",
            table: "Crew",
            column: "PayHeldUntilUtc",
            filter: "\"PayHeldUntilUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_NightsAwayFromUtc",
            table: "Crew",
            column: "NightsAwayFromUtc",
            filter: "\"NightsAwayFromUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_NextPayUtc",
            table: "Crew",
            column: "NextPayUtc",
            filter: "\"NextPayUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_LeavesUtc",
            table: "Crew",
            column: "LeavesUtc",
            filter: "\"LeavesUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_Handling",
            table: "Crew",
            column: "Handling",
            filter: "\"Handling\" = 0");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_Contract_Status",
            table: "Crew",
            columns: new[] { "Contract", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_Crew_CompanyId_NoRole",
            table: "Crew",
            column: "CompanyId",
            filter: "\"Role\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Crew_ArrivesUtc",
            table: "Crew",
            column: "ArrivesUtc",
            filter: "\"ArrivesUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_CrewTrainings_Status_EndsUtc",
            table: "CrewTrainings",
            columns: new[] { "Status", "EndsUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_EmptyLegOffers_Status",
            table: "EmptyLegOffers",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_FboContracts_Status",
            table: "FboContracts",
            column: "Status");

        migrationBuilder.CreateIndex(
            name: "IX_FboContracts_OfferedUtc",
            table: "FboContracts",
            column: "OfferedUtc",
            filter: "\"OfferedUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_FboUses_Kind_AtUtc",
            table: "FboUses",
            columns: new[] { "Kind", "AtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Firms_RegionId_FoldedUtc",
            table: "Firms",
            columns: new[] { "RegionId", "FoldedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Firms_ParentFirmId",
            table: "Firms",
            column: "ParentFirmId");

        migrationBuilder.CreateIndex(
            name: "IX_Firms_DealSignsUtc",
            table: "Firms",
            column: "DealSignsUtc");

        migrationBuilder.CreateIndex(
            name: "IX_HangarRentals_Kind_NextPayUtc",
            table: "HangarRentals",
            columns: new[] { "Kind", "NextPayUtc" },
            filter: "\"EndedUtc\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_HangarRentals_Kind_EndedUtc",
            table: "HangarRentals",
            columns: new[] { "Kind", "EndedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Loans_Status_NextDueUtc",
            table: "Loans",
            columns: new[] { "Status", "NextDueUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_OwnedFbos_CompanyId_Held",
            table: "OwnedFbos",
            column: "CompanyId",
            filter: "\"SoldUtc\" IS NULL");

        migrationBuilder.CreateIndex(
            name: "IX_TripHappenings_Choice_Judged",
            table: "TripHappenings",
            columns: new[] { "Choice", "Judged" });

        migrationBuilder.CreateIndex(
            name: "IX_Trips_RoadshowId",
            table: "Trips",
            column: "RoadshowId");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_PostedUtc",
            table: "Trips",
            column: "PostedUtc",
            filter: "\"WeatherCause\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_PassOnAtUtc",
            table: "Trips",
            column: "PassOnAtUtc");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_PassedOnById",
            table: "Trips",
            column: "PassedOnById");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_ManagementId",
            table: "Trips",
            column: "ManagementId",
            filter: "\"ManagementId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_JetCardId",
            table: "Trips",
            column: "JetCardId",
            filter: "\"JetCardId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_AgreementId",
            table: "Trips",
            column: "AgreementId");

        migrationBuilder.CreateTable(
            name: "WorldSecrets",
            columns: table => new
            {
                Id = table.Column<int>(type: "INTEGER", nullable: false),
                Seed = table.Column<long>(type: "INTEGER", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WorldSecrets", x => x.Id);
            });

        migrationBuilder.CreateTable(
            name: "WorldRollMarks",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                RolledThroughUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_WorldRollMarks", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_WorldRollMarks_Kind",
            table: "WorldRollMarks",
            column: "Kind",
            unique: true);

        migrationBuilder.CreateTable(
            name: "TravelAgreements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                FirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                FirmName = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                HqIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                AgreementKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Class = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ExpectedHours = table.Column<double>(type: "REAL", nullable: false),
                BlockHours = table.Column<double>(type: "REAL", nullable: false),
                MarketRate = table.Column<decimal>(type: "TEXT", nullable: false),
                Percent = table.Column<double>(type: "REAL", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                JetCardId = table.Column<Guid>(type: "TEXT", nullable: true),
                OfferedToCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                PassedByCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                RenewalOfAgreementId = table.Column<Guid>(type: "TEXT", nullable: true),
                OfferExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                BidsCloseUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                IntroductionDueUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                StartsUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndsUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                LastReviewUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                NextReviewUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CallsOffered = table.Column<int>(type: "INTEGER", nullable: false),
                CallsAtReview = table.Column<int>(type: "INTEGER", nullable: false),
                ReviewsUnder = table.Column<int>(type: "INTEGER", nullable: false),
                EndNote = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                HolderName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TravelAgreements", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_TravelAgreements_AgreementKey",
            table: "TravelAgreements",
            column: "AgreementKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_TravelAgreements_CompanyId",
            table: "TravelAgreements",
            column: "CompanyId");

        migrationBuilder.CreateIndex(
            name: "IX_TravelAgreements_FirmId_Status",
            table: "TravelAgreements",
            columns: new[] { "FirmId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_TravelAgreements_Status_BidsCloseUtc",
            table: "TravelAgreements",
            columns: new[] { "Status", "BidsCloseUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_TravelAgreements_Status_NextReviewUtc",
            table: "TravelAgreements",
            columns: new[] { "Status", "NextReviewUtc" });

        migrationBuilder.CreateTable(
            name: "Roadshows",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                FirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                FirmName = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                HqIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                RoadshowKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                LeadClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                PartyIds = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                Bankers = table.Column<int>(type: "INTEGER", nullable: false),
                StartsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                EndsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                StopsJson = table.Column<string>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                PublicLineUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Roadshows", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_Roadshows_FirmId",
            table: "Roadshows",
            column: "FirmId");

        migrationBuilder.CreateIndex(
            name: "IX_Roadshows_RoadshowKey",
            table: "Roadshows",
            column: "RoadshowKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Roadshows_Status_StartsUtc",
            table: "Roadshows",
            columns: new[] { "Status", "StartsUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Roadshows_TripId",
            table: "Roadshows",
            column: "TripId");

        migrationBuilder.CreateTable(
            name: "PassOnOffers",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                Reason = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Price = table.Column<decimal>(type: "TEXT", nullable: false),
                Partner = table.Column<bool>(type: "INTEGER", nullable: false),
                OfferedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                AnsweredUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                HoldUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PassOnOffers", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_PassOnOffers_CompanyId_ClientId_HoldUntilUtc",
            table: "PassOnOffers",
            columns: new[] { "CompanyId", "ClientId", "HoldUntilUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_PassOnOffers_CompanyId_Status",
            table: "PassOnOffers",
            columns: new[] { "CompanyId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_PassOnOffers_Status_ExpiresUtc",
            table: "PassOnOffers",
            columns: new[] { "Status", "ExpiresUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_PassOnOffers_TripId_CompanyId",
            table: "PassOnOffers",
            columns: new[] { "TripId", "CompanyId" },
            unique: true);

        migrationBuilder.CreateTable(
            name: "OperatorRelations",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                Score = table.Column<double>(type: "REAL", nullable: false),
                ScoreUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Standing = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                StandingSinceUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                LastEventUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OperatorRelations", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorRelations_CompanyId_OperatorId",
            table: "OperatorRelations",
            columns: new[] { "CompanyId", "OperatorId" },
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_OperatorRelations_OperatorId",
            table: "OperatorRelations",
            column: "OperatorId");

        migrationBuilder.CreateIndex(
            name: "IX_OperatorRelations_Standing_ScoreUtc",
            table: "OperatorRelations",
            columns: new[] { "Standing", "ScoreUtc" });

        migrationBuilder.CreateTable(
            name: "OperatorRelationEvents",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                Points = table.Column<double>(type: "REAL", nullable: false),
                AtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Line = table.Column<string>(type: "TEXT", maxLength: 240, nullable: false),
                RefId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OperatorRelationEvents", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorRelationEvents_CompanyId_OperatorId_AtUtc",
            table: "OperatorRelationEvents",
            columns: new[] { "CompanyId", "OperatorId", "AtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorRelationEvents_CompanyId_OperatorId_Kind_RefId",
            table: "OperatorRelationEvents",
            columns: new[] { "CompanyId", "OperatorId", "Kind", "RefId" },
            unique: true);

        migrationBuilder.CreateTable(
            name: "OperatorDeals",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ApproachedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                AnswerDueUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                RemindedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                AskUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                AskExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                FleetValueUsd = table.Column<decimal>(type: "TEXT", nullable: false),
                WorkUsd = table.Column<decimal>(type: "TEXT", nullable: false),
                LeanPercent = table.Column<double>(type: "REAL", nullable: false),
                CounterUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                CounterOddsPercent = table.Column<double>(type: "REAL", nullable: true),
                CounterDueUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                PriceUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                DepositUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                Financed = table.Column<bool>(type: "INTEGER", nullable: false),
                ClosesUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ClosedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                BookJson = table.Column<string>(type: "TEXT", nullable: true),
                Note = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OperatorDeals", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorDeals_CompanyId_Status",
            table: "OperatorDeals",
            columns: new[] { "CompanyId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorDeals_OperatorId_Status",
            table: "OperatorDeals",
            columns: new[] { "OperatorId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorDeals_Status_AnswerDueUtc",
            table: "OperatorDeals",
            columns: new[] { "Status", "AnswerDueUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorDeals_Status_ClosesUtc",
            table: "OperatorDeals",
            columns: new[] { "Status", "ClosesUtc" });

        migrationBuilder.CreateTable(
            name: "ManagementAgreements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                FirmId = table.Column<Guid>(type: "TEXT", nullable: true),
                OwnerName = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                ListingId = table.Column<Guid>(type: "TEXT", nullable: true),
                TypeName = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                YearBuilt = table.Column<int>(type: "INTEGER", nullable: false),
                AirframeHours = table.Column<double>(type: "REAL", nullable: false),
                ConditionPercent = table.Column<double>(type: "REAL", nullable: false),
                BaseIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                FeePerMonth = table.Column<decimal>(type: "TEXT", nullable: false),
                SharePercent = table.Column<double>(type: "REAL", nullable: false),
                AllowanceHours = table.Column<double>(type: "REAL", nullable: false),
                AllowanceUsedHours = table.Column<double>(type: "REAL", nullable: false),
                AllowanceYearFromUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                MaxDaysAway = table.Column<int>(type: "INTEGER", nullable: false),
                NoPets = table.Column<bool>(type: "INTEGER", nullable: false),
                PilotId = table.Column<Guid>(type: "TEXT", nullable: true),
                OfferedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                OfferExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndsUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                NextFeeUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                NoticeBy = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                NoticeUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                LastReviewUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                LastReviewJson = table.Column<string>(type: "TEXT", maxLength: 4096, nullable: true),
                MissesJson = table.Column<string>(type: "TEXT", maxLength: 1024, nullable: true),
                End = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ManagementAgreements", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ManagementAgreements_AircraftId",
            table: "ManagementAgreements",
            column: "AircraftId",
            filter: "\"AircraftId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ManagementAgreements_CompanyId_Status",
            table: "ManagementAgreements",
            columns: new[] { "CompanyId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_ManagementAgreements_FirmId",
            table: "ManagementAgreements",
            column: "FirmId",
            filter: "\"FirmId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_ManagementAgreements_Status_ClientId",
            table: "ManagementAgreements",
            columns: new[] { "Status", "ClientId" });

        migrationBuilder.CreateTable(
            name: "JetCards",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                FirmId = table.Column<Guid>(type: "TEXT", nullable: true),
                AgreementId = table.Column<Guid>(type: "TEXT", nullable: true),
                HolderName = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                CardClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Seats = table.Column<int>(type: "INTEGER", nullable: false),
                Hours = table.Column<double>(type: "REAL", nullable: false),
                HoursLeft = table.Column<double>(type: "REAL", nullable: false),
                RatePerHour = table.Column<decimal>(type: "TEXT", nullable: false),
                Price = table.Column<decimal>(type: "TEXT", nullable: false),
                PeakSurcharge = table.Column<decimal>(type: "TEXT", nullable: false),
                HomeIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                OfferedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                OfferExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                OfferTripId = table.Column<Guid>(type: "TEXT", nullable: true),
                SoldUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CallsFlown = table.Column<int>(type: "INTEGER", nullable: false),
                CallsMissed = table.Column<int>(type: "INTEGER", nullable: false),
                Refunded = table.Column<decimal>(type: "TEXT", nullable: false),
                End = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                RenewsCardId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_JetCards", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_JetCards_CompanyId_Status",
            table: "JetCards",
            columns: new[] { "CompanyId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_JetCards_FirmId",
            table: "JetCards",
            column: "FirmId",
            filter: "\"FirmId\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_JetCards_Status_ClientId",
            table: "JetCards",
            columns: new[] { "Status", "ClientId" });

        migrationBuilder.CreateTable(
            name: "AgreementBids",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                AgreementId = table.Column<Guid>(type: "TEXT", nullable: false),
                BidderName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                AircraftType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                AircraftClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Percent = table.Column<double>(type: "REAL", nullable: false),
                Reputation = table.Column<double>(type: "REAL", nullable: false),
                OnTimePercent = table.Column<double>(type: "REAL", nullable: false),
                PlacedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Score = table.Column<double>(type: "REAL", nullable: false),
                Won = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_AgreementBids", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_AgreementBids_AgreementId",
            table: "AgreementBids",
            column: "AgreementId");
    }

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
