/*
 * Creates the FboArrivalDays table of daily player and NPC arrival counts per station, and drops
 * it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data;

public partial class FboArrivalSchema : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The composite key on FboId and Day allows only one count row per station per calendar
        // day.
        migrationBuilder.CreateTable(
            name: "FboArrivalDays",
            columns: table => new
            {
                FboId = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                Day = table.Column<DateOnly>(type: "TEXT", nullable: false),
                Players = table.Column<int>(type: "INTEGER", nullable: false),
                Npc = table.Column<int>(type: "INTEGER", nullable: false)
            },
            constraints: table => table.PrimaryKey("PK_FboArrivalDays", x => new { x.FboId, x.Day }));
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table discards all logged arrival history.
        migrationBuilder.DropTable(
            name: "FboArrivalDays");
    }
}
