/*
 * Undoes the Disruptions schema change on the save database by dropping both tables it added and
 * then three Trips columns, which discards any data those tables and columns held.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    public partial class Disruptions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "EventFeesFor",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "EventFees",
                table: "Trips",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "DisruptionNote",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "EventSlots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    FboId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Day = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    EventId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EventSlots", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_EventSlots_AirportIcao_Day",
                table: "EventSlots",
                columns: new[] { "AirportIcao", "Day" });

            migrationBuilder.CreateIndex(
                name: "IX_EventSlots_TripId",
                table: "EventSlots",
                column: "TripId");

            migrationBuilder.CreateTable(
                name: "AirportDisruptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Cause = table.Column<string>(type: "TEXT", maxLength: 40, nullable: false),
                    Headline = table.Column<string>(type: "TEXT", maxLength: 160, nullable: false),
                    Metar = table.Column<string>(type: "TEXT", maxLength: 512, nullable: false),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ExpectedEndUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LastSeenUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RippleUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AirlineAirport = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AirportDisruptions", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_AirportDisruptions_AirportIcao_EndedUtc",
                table: "AirportDisruptions",
                columns: new[] { "AirportIcao", "EndedUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_AirportDisruptions_RippleUntilUtc",
                table: "AirportDisruptions",
                column: "RippleUntilUtc");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "AirportDisruptions");

            migrationBuilder.DropTable(
                name: "EventSlots");

            migrationBuilder.DropColumn(
                name: "DisruptionNote",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "EventFees",
                table: "Trips");

            // EventFeesFor is dropped along with EventFees, so Trips keeps no column from this
            // change.
            migrationBuilder.DropColumn(
                name: "EventFeesFor",
                table: "Trips");
        }
    }
}
