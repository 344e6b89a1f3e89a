/*
 * Adds a nullable TEXT column DefaultChoice, capped at 32 characters, to TripHappenings on Up and
 * drops it on Down. The DbContext and Migration attributes tie it to SaveDbContext, and the
 * timestamped id places it in the order EF Core applies migrations.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261118200219_WeatherChoices")]
    public partial class WeatherChoices : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Award-time default on a choice-bearing happening. Null = no
            // default = a pending choice for context consumers. Nullable
            // text column, no default value needed — additive against rows
            // from before the weather-choices engine.
            migrationBuilder.AddColumn<string>(
                name: "DefaultChoice",
                table: "TripHappenings",
                type: "TEXT",
                maxLength: 32,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored defaults are lost along with the column. Reapplying Up brings the column
            // back empty, so every existing event then has an open choice.
            migrationBuilder.DropColumn(
                name: "DefaultChoice",
                table: "TripHappenings");
        }
    }
}
