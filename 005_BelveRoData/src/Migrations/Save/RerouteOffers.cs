/*
 * Up adds three nullable columns to the TripHappenings table and Down drops the same three, so
 * both methods must stay mirrored whenever a column is renamed or retyped.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261111151854_RerouteOffers")]
    public partial class RerouteOffers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing rows just hold null and need no backfill;
            // SQLite does not enforce the length cap of 8.
            migrationBuilder.AddColumn<string>(
                name: "OfferIcao",
                table: "TripHappenings",
                type: "TEXT",
                maxLength: 8,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "OfferLegsJson",
                table: "TripHappenings",
                type: "TEXT",
                nullable: true);

            // A decimal kept in a TEXT column, so its exact value survives, but SQL comparisons on
            // it work on strings.
            migrationBuilder.AddColumn<decimal>(
                name: "OfferPrice",
                table: "TripHappenings",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "OfferIcao",
                table: "TripHappenings");

            migrationBuilder.DropColumn(
                name: "OfferLegsJson",
                table: "TripHappenings");

            migrationBuilder.DropColumn(
                name: "OfferPrice",
                table: "TripHappenings");
        }
    }
}
