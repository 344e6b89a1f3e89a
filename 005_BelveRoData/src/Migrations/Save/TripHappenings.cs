/*
 * Undoes the trip-happenings schema change by dropping the TripHappenings table and the
 * HoldUntilUtc column on TripLegs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <summary>
    /// Idle-day happenings: the TripHappenings table of generated events a trip produces.
    /// TripLeg gains HoldUntilUtc. Purely additive.
    /// </summary>
    public partial class TripHappenings : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<DateTime>(
                name: "HoldUntilUtc",
                table: "TripLegs",
                type: "TEXT",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "TripHappenings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                    LegId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ClientName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    FromIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    ToIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AnswerByUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Minutes = table.Column<int>(type: "INTEGER", nullable: false),
                    Choice = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    ResolvedBy = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    ResolvedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Loyalty = table.Column<double>(type: "REAL", nullable: false),
                    Judged = table.Column<bool>(type: "INTEGER", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TripHappenings", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_TripHappenings_AnswerByUtc",
                table: "TripHappenings",
                column: "AnswerByUtc");

            migrationBuilder.CreateIndex(
                name: "IX_TripHappenings_TripId",
                table: "TripHappenings",
                column: "TripId");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every stored happening row, so rolling back loses them.
            migrationBuilder.DropTable(
                name: "TripHappenings");

            // Any hold cap values already saved on trip legs are lost.
            migrationBuilder.DropColumn(
                name: "HoldUntilUtc",
                table: "TripLegs");
        }
    }
}
