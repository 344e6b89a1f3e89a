/*
 * Migration that adds two nullable columns to Checkrides and, when reverted, drops them again; Up
 * and Down mirror each other.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BelveRo.Data.Migrations.Save;

/// <inheritdoc />
/// <summary>
/// Adds InstructorUsd and SchoolAirportIcao to Checkrides.
/// </summary>
[DbContext(typeof(SaveDbContext))]
[Migration("20261209225949_Alpha56")]
public partial class Alpha56 : Migration
{
	/// <inheritdoc />
	protected override void Up(MigrationBuilder migrationBuilder)
	{
		// The decimal is stored as TEXT, and because it is nullable, existing rows read null
		// without needing a default.
		migrationBuilder.AddColumn<decimal>(
			name: "InstructorUsd",
			table: "Checkrides",
			type: "TEXT",
			nullable: true);

		// SQLite does not itself enforce the length of 8 on TEXT.
		migrationBuilder.AddColumn<string>(
			name: "SchoolAirportIcao",
			table: "Checkrides",
			type: "TEXT",
			maxLength: 8,
			nullable: true);
	}

	/// <inheritdoc />
	protected override void Down(MigrationBuilder migrationBuilder)
	{
		// Reverting discards any values stored in both columns.
		migrationBuilder.DropColumn(
			name: "InstructorUsd",
			table: "Checkrides");

		migrationBuilder.DropColumn(
			name: "SchoolAirportIcao",
			table: "Checkrides");
	}
}
