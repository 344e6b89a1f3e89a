/*
 * Entity Framework Core applies Up to add the column and Down to revert it, so the two must stay
 * mirror images.
 */
#pragma warning disable CS8981
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BelveRo.Data;

namespace BelveRo.Data.Migrations.Save
{
	/// <inheritdoc />
	[DbContext(typeof(SaveDbContext))]
	[Migration("20261119161928_AircraftPayload")]
	public partial class AircraftPayload : Migration
	{
		/// <inheritdoc />
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// Being nullable, existing Aircraft rows get NULL instead of needing a default value.
			migrationBuilder.AddColumn<int>(
				name: "PayloadCapacityKg",
				table: "Aircraft",
				type: "INTEGER",
				nullable: true);
		}

		/// <inheritdoc />
		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// Any payload capacities already saved are lost when this runs.
			migrationBuilder.DropColumn(
				name: "PayloadCapacityKg",
				table: "Aircraft");
		}
	}
}
