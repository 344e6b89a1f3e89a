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
