/*
 * Adds eleven nullable requirement columns to FboContracts and removes the same eleven on
 * rollback. Counts such as belt loaders, line crew, crew rest and passenger service go into
 * INTEGER columns. Hour and wear figures are decimals stored as TEXT, since SQLite has no native
 * decimal type. Because every column is nullable, contracts already saved keep null in each new
 * field and need no default value.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations
{
    /// <inheritdoc />
    public partial class FboContractMatchRequirements : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Belt loaders, crew rest and passenger service get only a minimum, while the other
            // requirements come as Max and Min pairs.
            migrationBuilder.AddColumn<int>(
                name: "BeltLoaderMin",
                table: "FboContracts",
                type: "INTEGER",
                nullable: true);

            // ApuHoursMax and ApuHoursMin are separate columns, so either bound can be stored
            // without the other.
            migrationBuilder.AddColumn<decimal>(
                name: "ApuHoursMax",
                table: "FboContracts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "ApuHoursMin",
                table: "FboContracts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "CrewRestMin",
                table: "FboContracts",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "DaysWearMax",
                table: "FboContracts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "DaysWearMin",
                table: "FboContracts",
                type: "TEXT",
                nullable: true);

            // Engine hour bounds follow the same nullable decimal pattern as the APU and days-wear
            // bounds.
            migrationBuilder.AddColumn<decimal>(
                name: "EngineHoursMax",
                table: "FboContracts",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "EngineHoursMin",
                table: "FboContracts",
                type: "TEXT",
                nullable: true);

            // LineCrewMax and LineCrewMin are whole-number counts held as INTEGER, unlike the
            // decimal hour and wear bounds above.
            migrationBuilder.AddColumn<int>(
                name: "LineCrewMax",
                table: "FboContracts",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "LineCrewMin",
                table: "FboContracts",
                type: "INTEGER",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PaxServiceMin",
                table: "FboContracts",
                type: "INTEGER",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down drops every column that Up added, in the same order, so rolling back loses any
            // requirement values saved on contracts.
            migrationBuilder.DropColumn(
                name: "BeltLoaderMin",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "ApuHoursMax",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "ApuHoursMin",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "CrewRestMin",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "DaysWearMax",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "DaysWearMin",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "EngineHoursMax",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "EngineHoursMin",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "LineCrewMax",
                table: "FboContracts");

            migrationBuilder.DropColumn(
                name: "LineCrewMin",
                table: "FboContracts");

            // PaxServiceMin is the last of the eleven, so after this drop FboContracts has the
            // columns it had before Up.
            migrationBuilder.DropColumn(
                name: "PaxServiceMin",
                table: "FboContracts");
        }
    }
}
