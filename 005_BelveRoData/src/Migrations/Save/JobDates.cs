/*
 * Adds three columns to the Trips table, two nullable UTC date columns and a required DatedBy
 * label, then fills DatedBy on existing rows with a chain of SQL updates that relies on the
 * column's 'None' default. Down drops all three columns, so the backfilled labels are lost on
 * rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261111062039_JobDates")]
    public partial class JobDates : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing trips get no value here; the backfill below leaves both date
            // columns empty. In SQLite the DateTime is stored as TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "ClientReturnUtc",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            // The 'None' default is written into every existing row, and the guarded updates below
            // test for it.
            migrationBuilder.AddColumn<string>(
                name: "DatedBy",
                table: "Trips",
                type: "TEXT",
                maxLength: 32,
                nullable: false,
                defaultValue: "None");

            migrationBuilder.AddColumn<DateTime>(
                name: "EarliestDepartureUtc",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            // Backfill DatedBy from existing data. Order matters: each later
            // update only touches trips still marked 'None', so ContractId wins,
            // then TenderKind, then EventId, then WeatherCause, finally EmptyLegOfferId.
            migrationBuilder.Sql(
                "UPDATE \"Trips\" SET \"DatedBy\" = 'Contract' WHERE \"ContractId\" IS NOT NULL;");
            // The update above needs no 'None' guard because every row still held the default. A
            // NULL TenderKind makes <> yield NULL in SQL, so such rows are not matched here.
            migrationBuilder.Sql(
                "UPDATE \"Trips\" SET \"DatedBy\" = 'Tender' WHERE \"DatedBy\" = 'None' AND \"TenderKind\" <> 'None';");
            migrationBuilder.Sql(
                "UPDATE \"Trips\" SET \"DatedBy\" = 'Event' WHERE \"DatedBy\" = 'None' AND \"EventId\" IS NOT NULL;");
            migrationBuilder.Sql(
                "UPDATE \"Trips\" SET \"DatedBy\" = 'Weather' WHERE \"DatedBy\" = 'None' AND \"WeatherCause\" IS NOT NULL;");
            // A trip with no ContractId, TenderKind 'None' and null EventId, WeatherCause and
            // EmptyLegOfferId keeps 'None'.
            migrationBuilder.Sql(
                "UPDATE \"Trips\" SET \"DatedBy\" = 'EmptyLeg' WHERE \"DatedBy\" = 'None' AND \"EmptyLegOfferId\" IS NOT NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "ClientReturnUtc",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "DatedBy",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "EarliestDepartureUtc",
                table: "Trips");
        }
    }
}
