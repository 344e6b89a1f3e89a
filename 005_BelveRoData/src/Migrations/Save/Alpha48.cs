/*
 * Undoes the schema changes of the Alpha48 save-database step when Entity Framework Core migrates
 * a saved game back past it. Down works in three phases: it drops whole tables, then indexes, then
 * the columns added to tables that stay. Indexes are removed before columns so that no index still
 * refers to a column at the moment that column is dropped. The remaining tables keep their rows
 * and lose only the values in the removed columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261126000000_Alpha48")]
public partial class Alpha48 : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<string>(
            name: "StandJson",
            table: "Aircraft",
            type: "TEXT",
            maxLength: 512,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ParkedFboId",
            table: "Aircraft",
            type: "TEXT",
            maxLength: 64,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ParkedAtIcao",
            table: "Aircraft",
            type: "TEXT",
            maxLength: 8,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "HangarOvernight",
            table: "Aircraft",
            type: "TEXT",
            maxLength: 32,
            nullable: false,
            defaultValue: "Never");

        migrationBuilder.AddColumn<DateTime>(
            name: "TrainingUntilUtc",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "RenamedUtc",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "PayHeldUntilUtc",
            table: "Crew",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "NameKey",
            table: "Crew",
            type: "TEXT",
            maxLength: 64,
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "FormerName",
            table: "Crew",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "NightsBilledThroughUtc",
            table: "HangarRentals",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "NightlyRent",
            table: "HangarRentals",
            type: "TEXT",
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<string>(
            name: "Kind",
            table: "HangarRentals",
            type: "TEXT",
            maxLength: 32,
            nullable: false,
            defaultValue: "Monthly");

        migrationBuilder.AddColumn<string>(
            name: "FboId",
            table: "HangarRentals",
            type: "TEXT",
            maxLength: 64,
            nullable: true);

        migrationBuilder.AddColumn<bool>(
            name: "OnTheHouse",
            table: "LegServices",
            type: "INTEGER",
            nullable: false,
            defaultValue: false);

        migrationBuilder.AddColumn<Guid>(
            name: "OperatorId",
            table: "NewsItems",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "NameKey",
            table: "Operators",
            type: "TEXT",
            maxLength: 64,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<string>(
            name: "ArrivalStandJson",
            table: "TripLegs",
            type: "TEXT",
            maxLength: 512,
            nullable: false,
            defaultValue: "");

        migrationBuilder.AddColumn<decimal>(
            name: "TimeCreditAmount",
            table: "Trips",
            type: "TEXT",
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<Guid>(
            name: "SubcharterId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "LiftForCompanyId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "LatePromptedUtc",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<int>(
            name: "LatePromptedStop",
            table: "Trips",
            type: "INTEGER",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ForOperatorTripId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "ForOperatorName",
            table: "Trips",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "ForOperatorId",
            table: "Trips",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "ChangeFeeAmount",
            table: "Trips",
            type: "TEXT",
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<string>(
            name: "Industry",
            table: "Clients",
            type: "TEXT",
            nullable: true,
            computedColumnSql: "json_extract(\"Profile\", '$.Industry')",
            stored: false);

        migrationBuilder.CreateIndex(
            name: "IX_Crew_NameKey",
            table: "Crew",
            column: "NameKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_LedgerEntries_CompanyId_TripId",
            table: "LedgerEntries",
            columns: new[] { "CompanyId", "TripId" });

        migrationBuilder.CreateIndex(
            name: "IX_NewsItems_OperatorId_AtUtc",
            table: "NewsItems",
            columns: new[] { "OperatorId", "AtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Operators_NameKey",
            table: "Operators",
            column: "NameKey",
            unique: true);

        migrationBuilder.CreateIndex(
            name: "IX_Trips_WeatherCause_PostedUtc",
            table: "Trips",
            columns: new[] { "WeatherCause", "PostedUtc" },
            filter: "\"WeatherCause\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_TakenUtc",
            table: "Trips",
            column: "TakenUtc",
            filter: "\"TakenUtc\" IS NOT NULL");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_SubcharterId",
            table: "Trips",
            column: "SubcharterId");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_Status_RegionId",
            table: "Trips",
            columns: new[] { "Status", "RegionId" });

        migrationBuilder.CreateIndex(
            name: "IX_Trips_ForOperatorTripId",
            table: "Trips",
            column: "ForOperatorTripId");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_EventId",
            table: "Trips",
            column: "EventId");

        migrationBuilder.CreateIndex(
            name: "IX_Trips_CompanyId_Status",
            table: "Trips",
            columns: new[] { "CompanyId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_Trips_AcceptedUtc",
            table: "Trips",
            column: "AcceptedUtc",
            filter: "\"AcceptedUtc\" IS NOT NULL");

        migrationBuilder.CreateTable(
            name: "TypeFigureFills",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TypeName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                Field = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Value = table.Column<double>(type: "REAL", nullable: false),
                Mark = table.Column<string>(type: "TEXT", maxLength: 300, nullable: false),
                SubmissionId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RemovedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                RemovedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TypeFigureFills", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_TypeFigureFills_TypeName",
            table: "TypeFigureFills",
            column: "TypeName");

        migrationBuilder.CreateTable(
            name: "TypeAdditions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                TypeName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                Sim = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Powerplant = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Engines = table.Column<int>(type: "INTEGER", nullable: false),
                TypeRating = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                ModelName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Live = table.Column<bool>(type: "INTEGER", nullable: false),
                SubmissionId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                RemovedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                RemovedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CostsJson = table.Column<string>(type: "TEXT", nullable: false),
                DraftJson = table.Column<string>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TypeAdditions", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_TypeAdditions_TypeName",
            table: "TypeAdditions",
            column: "TypeName");

        migrationBuilder.CreateTable(
            name: "TravelTickets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CrewMemberId = table.Column<Guid>(type: "TEXT", nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                SetsOffUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ArrivesUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Usd = table.Column<decimal>(type: "TEXT", nullable: false),
                Reference = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                Seat = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                PassengerName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                Carrier = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                FromIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                ToIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                TripLegId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TravelTickets", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_TravelTickets_CompanyId_ArrivesUtc",
            table: "TravelTickets",
            columns: new[] { "CompanyId", "ArrivesUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_TravelTickets_TripLegId",
            table: "TravelTickets",
            column: "TripLegId");

        migrationBuilder.CreateTable(
            name: "TimeAgreements",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                Stop = table.Column<int>(type: "INTEGER", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                Concession = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                FromUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ToUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                Loyalty = table.Column<double>(type: "REAL", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_TimeAgreements", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_TimeAgreements_ClientId_CompanyId_CreatedUtc",
            table: "TimeAgreements",
            columns: new[] { "ClientId", "CompanyId", "CreatedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_TimeAgreements_TripId",
            table: "TimeAgreements",
            column: "TripId");

        migrationBuilder.CreateTable(
            name: "Subcharters",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                OperatorAircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                TypeName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                Quote = table.Column<decimal>(type: "TEXT", nullable: false),
                Refunded = table.Column<decimal>(type: "TEXT", nullable: false),
                GoodwillOwed = table.Column<decimal>(type: "TEXT", nullable: false),
                GoodwillPaid = table.Column<decimal>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                ConfirmedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                SetsOffUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                LastLandsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                FailToldUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                Told = table.Column<bool>(type: "INTEGER", nullable: false),
                NoticeLoyalty = table.Column<double>(type: "REAL", nullable: false),
                BookedAircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                LegsLanded = table.Column<int>(type: "INTEGER", nullable: false),
                SettledUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                Seed = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                PlanJson = table.Column<string>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_Subcharters", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_Subcharters_CompanyId_ConfirmedUtc",
            table: "Subcharters",
            columns: new[] { "CompanyId", "ConfirmedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Subcharters_OperatorAircraftId_Status",
            table: "Subcharters",
            columns: new[] { "OperatorAircraftId", "Status" });

        migrationBuilder.CreateIndex(
            name: "IX_Subcharters_OperatorId_ClientId_ConfirmedUtc",
            table: "Subcharters",
            columns: new[] { "OperatorId", "ClientId", "ConfirmedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Subcharters_Status_SetsOffUtc",
            table: "Subcharters",
            columns: new[] { "Status", "SetsOffUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_Subcharters_TripId",
            table: "Subcharters",
            column: "TripId");

        migrationBuilder.CreateTable(
            name: "SimModelAliases",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                By = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Value = table.Column<string>(type: "TEXT", maxLength: 800, nullable: false),
                TypeName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                NotType = table.Column<bool>(type: "INTEGER", nullable: false),
                CountsAsSimModel = table.Column<bool>(type: "INTEGER", nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                ModelName = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                Sim = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                SubmissionId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                Note = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                RemovedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                RemovedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_SimModelAliases", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_SimModelAliases_By_Value",
            table: "SimModelAliases",
            columns: new[] { "By", "Value" });

        migrationBuilder.CreateTable(
            name: "PositioningPlans",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                FromIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                ToIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                PlannedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                BlockHours = table.Column<double>(type: "REAL", nullable: false),
                ByFerryCrew = table.Column<bool>(type: "INTEGER", nullable: false),
                QuotedFee = table.Column<decimal>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                Noticed = table.Column<bool>(type: "INTEGER", nullable: false),
                Note = table.Column<string>(type: "TEXT", maxLength: 300, nullable: true),
                ForTripId = table.Column<Guid>(type: "TEXT", nullable: true),
                ForDepartsUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_PositioningPlans", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_PositioningPlans_CompanyId_Status_PlannedUtc",
            table: "PositioningPlans",
            columns: new[] { "CompanyId", "Status", "PlannedUtc" });

        migrationBuilder.CreateTable(
            name: "OperatorFormerNames",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                NameKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                RenamedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                ShownUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_OperatorFormerNames", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_OperatorFormerNames_NameKey",
            table: "OperatorFormerNames",
            column: "NameKey");

        migrationBuilder.CreateIndex(
            name: "IX_OperatorFormerNames_OperatorId",
            table: "OperatorFormerNames",
            column: "OperatorId");

        migrationBuilder.CreateTable(
            name: "ModelSubmissions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                AccountId = table.Column<Guid>(type: "TEXT", nullable: true),
                ByAdmin = table.Column<bool>(type: "INTEGER", nullable: false),
                AppVersion = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                Title = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                TitleKey = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                PackageKey = table.Column<string>(type: "TEXT", maxLength: 520, nullable: true),
                ModelKey = table.Column<string>(type: "TEXT", maxLength: 800, nullable: false),
                Designator = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                ClaimedTypeName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                ScanJson = table.Column<string>(type: "TEXT", nullable: false),
                Note = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Decision = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                DuplicateOfId = table.Column<Guid>(type: "TEXT", nullable: true),
                ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                ReviewedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ReviewNote = table.Column<string>(type: "TEXT", maxLength: 1000, nullable: true),
                Spam = table.Column<bool>(type: "INTEGER", nullable: false),
                DecidedTypeName = table.Column<string>(type: "TEXT", maxLength: 100, nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ModelSubmissions", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ModelSubmissions_AccountId_CreatedUtc",
            table: "ModelSubmissions",
            columns: new[] { "AccountId", "CreatedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_ModelSubmissions_CompanyId_CreatedUtc",
            table: "ModelSubmissions",
            columns: new[] { "CompanyId", "CreatedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_ModelSubmissions_ModelKey",
            table: "ModelSubmissions",
            column: "ModelKey");

        migrationBuilder.CreateIndex(
            name: "IX_ModelSubmissions_Status_CreatedUtc",
            table: "ModelSubmissions",
            columns: new[] { "Status", "CreatedUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_ModelSubmissions_TitleKey",
            table: "ModelSubmissions",
            column: "TitleKey");

        migrationBuilder.CreateTable(
            name: "FboUses",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                FboId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ChainKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                AtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                LegId = table.Column<Guid>(type: "TEXT", nullable: true),
                Gallons = table.Column<double>(type: "REAL", nullable: false),
                Posted = table.Column<decimal>(type: "TEXT", nullable: false),
                CostBasis = table.Column<decimal>(type: "TEXT", nullable: false),
                Paid = table.Column<decimal>(type: "TEXT", nullable: false),
                ContractId = table.Column<Guid>(type: "TEXT", nullable: true),
                Saved = table.Column<decimal>(type: "TEXT", nullable: false),
                Kept = table.Column<bool>(type: "INTEGER", nullable: true),
                Exemption = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                HandlingDue = table.Column<decimal>(type: "TEXT", nullable: false),
                HandlingWaived = table.Column<bool>(type: "INTEGER", nullable: false),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FboUses", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_FboUses_AircraftId_AtUtc",
            table: "FboUses",
            columns: new[] { "AircraftId", "AtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_FboUses_CompanyId_AtUtc",
            table: "FboUses",
            columns: new[] { "CompanyId", "AtUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_FboUses_ContractId",
            table: "FboUses",
            column: "ContractId");

        migrationBuilder.CreateTable(
            name: "FboContracts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                ChainKey = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                ChainName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                Level = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                OfferedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                OfferExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                RenewsUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                MonthFromUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                BreachMonths = table.Column<int>(type: "INTEGER", nullable: false),
                LastMonthKept = table.Column<int>(type: "INTEGER", nullable: false),
                LastMonthCounted = table.Column<int>(type: "INTEGER", nullable: false),
                LastMonthSaved = table.Column<decimal>(type: "TEXT", nullable: false),
                LastMonthBreached = table.Column<bool>(type: "INTEGER", nullable: false),
                EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                EndReason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: true),
                LockoutUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_FboContracts", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_FboContracts_CompanyId_Status",
            table: "FboContracts",
            columns: new[] { "CompanyId", "Status" });

        migrationBuilder.CreateTable(
            name: "CrewTrainings",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                CrewMemberId = table.Column<Guid>(type: "TEXT", nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                PilotName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                Code = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                SchoolName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                FeeUsd = table.Column<decimal>(type: "TEXT", nullable: false),
                BookedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                StartsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                EndsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                CompletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_CrewTrainings", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_CrewTrainings_CompanyId_Status_EndsUtc",
            table: "CrewTrainings",
            columns: new[] { "CompanyId", "Status", "EndsUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_CrewTrainings_CrewMemberId",
            table: "CrewTrainings",
            column: "CrewMemberId");

        migrationBuilder.CreateTable(
            name: "ClientContacts",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                Kind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                LegId = table.Column<Guid>(type: "TEXT", nullable: true),
                Stop = table.Column<int>(type: "INTEGER", nullable: false),
                AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                ToName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                ToAssistant = table.Column<bool>(type: "INTEGER", nullable: false),
                Channel = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                Line = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                SentUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                AnnouncedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                DeadlineUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                ForecastMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                LeadMinutes = table.Column<int>(type: "INTEGER", nullable: false),
                Updates = table.Column<int>(type: "INTEGER", nullable: false),
                MoveAnswer = table.Column<string>(type: "TEXT", nullable: true),
                RemedyUsd = table.Column<decimal>(type: "TEXT", nullable: false),
                SharePercent = table.Column<double>(type: "REAL", nullable: false),
                Loyalty = table.Column<double>(type: "REAL", nullable: false),
                CreditLeft = table.Column<decimal>(type: "TEXT", nullable: false),
                CreditUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                MoveOddsPercent = table.Column<double>(type: "REAL", nullable: false),
                MoveLoyalty = table.Column<double>(type: "REAL", nullable: false),
                Reply = table.Column<string>(type: "TEXT", maxLength: 600, nullable: true),
                ReplyKind = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                ReplyUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                Remedy = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                Result = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                JudgedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                DataJson = table.Column<string>(type: "TEXT", maxLength: 2000, nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ClientContacts", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ClientContacts_CompanyId_ClientId_SentUtc",
            table: "ClientContacts",
            columns: new[] { "CompanyId", "ClientId", "SentUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_ClientContacts_CompanyId_TripId",
            table: "ClientContacts",
            columns: new[] { "CompanyId", "TripId" });
    }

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
