/*
 * Rollback step that Entity Framework Core runs when this migration is reverted; it deletes the
 * three contract tables first, then the index and contract column on trips.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    public partial class Contracts : Migration
    {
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
