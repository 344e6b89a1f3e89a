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
