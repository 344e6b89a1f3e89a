/*
 * Extends the AircraftTypes table of the SaveDbContext database with nine payload and weight
 * columns when migrating forward, and removes the same nine when rolled back. Up only adds
 * columns, so existing rows keep their data and get NULL or false in the new fields. Down drops
 * every column Up created, discarding whatever values they held. Entity Framework Core records the
 * Migration attribute's id to tell whether this step has already run.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261119161928_AircraftPayload")]
    /// <inheritdoc />
    public partial class AircraftPayload : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The weight and volume figures are nullable REAL columns, so rows that existed before
            // this step read back as NULL, meaning no value given, rather than zero.
            migrationBuilder.AddColumn<double>(
                name: "BaggageCapacityLb",
                table: "AircraftTypes",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "BaggageVolumeCuFt",
                table: "AircraftTypes",
                type: "REAL",
                nullable: true);

            // The two flags are required SQLite INTEGER columns, and the default of false fills
            // them on rows already in the table, since a non-null column needs a value there.
            migrationBuilder.AddColumn<bool>(
                name: "BasicOperatingWeightIsEmpty",
                table: "AircraftTypes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<double>(
                name: "BasicOperatingWeightLb",
                table: "AircraftTypes",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "MaxPayloadIncludesCrew",
                table: "AircraftTypes",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<double>(
                name: "MaxPayloadLb",
                table: "AircraftTypes",
                type: "REAL",
                nullable: true);

            migrationBuilder.AddColumn<double>(
                name: "MaxZeroFuelWeightLb",
                table: "AircraftTypes",
                type: "REAL",
                nullable: true);

            // Basis and source are nullable TEXT with no length limit or allowed set enforced
            // here.
            migrationBuilder.AddColumn<string>(
                name: "WeightsBasis",
                table: "AircraftTypes",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "WeightsSource",
                table: "AircraftTypes",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes exactly the nine columns Up added, so Up then Down restores the table's
            // column set, but values stored in these columns are lost.
            migrationBuilder.DropColumn(
                name: "BaggageCapacityLb",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "BaggageVolumeCuFt",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "BasicOperatingWeightIsEmpty",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "BasicOperatingWeightLb",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "MaxPayloadIncludesCrew",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "MaxPayloadLb",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "MaxZeroFuelWeightLb",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "WeightsBasis",
                table: "AircraftTypes");

            migrationBuilder.DropColumn(
                name: "WeightsSource",
                table: "AircraftTypes");
        }
    }
}
