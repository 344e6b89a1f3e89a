/*
 * Applying this migration creates the MarketTakeUpTotals table in the save database, with all four
 * of its columns required and together forming the key.
 */
#pragma warning disable CA1861
#pragma warning disable CS8981

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261119122928_MarketTotals")]
    public partial class MarketTotals : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite stores Day and PriceBand as INTEGER and MoneyBand and Outcome as TEXT; none
            // of the columns accepts null.
            migrationBuilder.CreateTable(
                name: "MarketTakeUpTotals",
                columns: table => new
                {
                    Day = table.Column<int>(type: "INTEGER", nullable: false),
                    MoneyBand = table.Column<string>(type: "TEXT", nullable: false),
                    PriceBand = table.Column<int>(type: "INTEGER", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Because the key spans every column, each day, money band, price band and
                    // outcome combination can exist only once; inserting a duplicate row violates
                    // the key.
                    table.PrimaryKey("PK_MarketTakeUpTotals", x => new { x.Day, x.MoneyBand, x.PriceBand, x.Outcome });
                });
        }
    }
}
