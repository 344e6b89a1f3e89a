/*
 * Rollback step that Entity Framework Core runs when this migration is reverted; it deletes the
 * three contract tables first, then the index and contract column on trips.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261110000000_Contracts")]
    public partial class Contracts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<Guid>(
                name: "ContractId",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateIndex(
                name: "IX_Trips_ContractId",
                table: "Trips",
                column: "ContractId");

            migrationBuilder.CreateTable(
                name: "Contracts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ContractKey = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ClientCompany = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    ClientGroup = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    TripType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OriginIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    DestinationIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    PatternJson = table.Column<string>(type: "TEXT", nullable: true),
                    Team = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    MinClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    PaxMin = table.Column<int>(type: "INTEGER", nullable: false),
                    PaxMax = table.Column<int>(type: "INTEGER", nullable: false),
                    Weeks = table.Column<int>(type: "INTEGER", nullable: false),
                    StartsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Occurrences = table.Column<int>(type: "INTEGER", nullable: false),
                    MarketPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    OfferPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    OfferedToCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OfferExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BidClosesUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AwardedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TakenByOperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    FlownCount = table.Column<int>(type: "INTEGER", nullable: false),
                    LateCount = table.Column<int>(type: "INTEGER", nullable: false),
                    MissedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    CancelledCount = table.Column<int>(type: "INTEGER", nullable: false),
                    WaivedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    ComfortTotal = table.Column<double>(type: "REAL", nullable: false),
                    ComfortRated = table.Column<int>(type: "INTEGER", nullable: false),
                    RenewalOfContractId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RenewedByContractId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RenewalDecidedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RenewalNote = table.Column<string>(type: "TEXT", nullable: true),
                    EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    EndNote = table.Column<string>(type: "TEXT", nullable: true),
                    FirmId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ClientName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    SoftRequirements = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Contracts", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ClientId",
                table: "Contracts",
                column: "ClientId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_CompanyId",
                table: "Contracts",
                column: "CompanyId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_ContractKey",
                table: "Contracts",
                column: "ContractKey",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_FirmId",
                table: "Contracts",
                column: "FirmId");

            migrationBuilder.CreateIndex(
                name: "IX_Contracts_Status_RegionId",
                table: "Contracts",
                columns: new[] { "Status", "RegionId" });

            migrationBuilder.CreateTable(
                name: "ContractOccurrences",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContractId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    FromIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    ToIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    DistanceNm = table.Column<double>(type: "REAL", nullable: false),
                    BlockHours = table.Column<double>(type: "REAL", nullable: false),
                    DepartsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EventId = table.Column<string>(type: "TEXT", nullable: true),
                    EventName = table.Column<string>(type: "TEXT", nullable: true),
                    MarketPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    Pax = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SettledUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Penalty = table.Column<decimal>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractOccurrences", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ContractOccurrences_ContractId_Sequence",
                table: "ContractOccurrences",
                columns: new[] { "ContractId", "Sequence" });

            migrationBuilder.CreateIndex(
                name: "IX_ContractOccurrences_TripId",
                table: "ContractOccurrences",
                column: "TripId");

            migrationBuilder.CreateTable(
                name: "ContractBids",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ContractId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BidderName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    IsPlayer = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AircraftType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AircraftClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reputation = table.Column<double>(type: "REAL", nullable: false),
                    Score = table.Column<double>(type: "REAL", nullable: false),
                    Won = table.Column<bool>(type: "INTEGER", nullable: false),
                    PlacedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ContractBids", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_ContractBids_ContractId",
                table: "ContractBids",
                column: "ContractId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ContractBids");

            migrationBuilder.DropTable(
                name: "ContractOccurrences");

            migrationBuilder.DropTable(
                name: "Contracts");

            // The index covers ContractId, so it is dropped before the column itself.
            migrationBuilder.DropIndex(
                name: "IX_Trips_ContractId",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "ContractId",
                table: "Trips");
        }
    }
}
