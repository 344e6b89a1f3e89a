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
