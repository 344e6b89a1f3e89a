/*
 * Reverting this migration drops the UndercutPlays table and the Trips WonFromName column from the
 * save database.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    public partial class Undercut : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "WonFromName",
                table: "Trips",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            migrationBuilder.CreateTable(
                name: "UndercutPlays",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MarketPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    OperatorPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    OfferedPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    Fee = table.Column<decimal>(type: "TEXT", nullable: false),
                    OddsPercent = table.Column<double>(type: "REAL", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    DecidesUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SweetenUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ResolvedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DiscountPercent = table.Column<double>(type: "REAL", nullable: false),
                    HonourUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Summary = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Round = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_UndercutPlays", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_UndercutPlays_ClientId_CreatedUtc",
                table: "UndercutPlays",
                columns: new[] { "ClientId", "CreatedUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_UndercutPlays_CompanyId_Status_DecidesUtc",
                table: "UndercutPlays",
                columns: new[] { "CompanyId", "Status", "DecidesUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_UndercutPlays_OperatorId_ResolvedUtc",
                table: "UndercutPlays",
                columns: new[] { "OperatorId", "ResolvedUtc" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "UndercutPlays");

            // Dropping the column discards every stored WonFromName value.
            migrationBuilder.DropColumn(
                name: "WonFromName",
                table: "Trips");
        }
    }
}
