/*
 * Adds the columns and indexes of the current save model that no earlier migration adds, after
 * the last of them, so a freshly migrated file matches the model.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261211000000_CurrentModel")]
    public partial class CurrentModel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing AgreementBids rows get 0.0 for Standing, because a non-nullable column
            // added to a table that may already hold rows needs a default value for them.
            migrationBuilder.AddColumn<double>(
                name: "Standing",
                table: "AgreementBids",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);

            // CompanyId is non-nullable, so chunks already in FlightStreamChunks take the default
            // written below. The column gets no foreign key to Companies here.
            migrationBuilder.AddColumn<Guid>(
                name: "CompanyId",
                table: "FlightStreamChunks",
                type: "TEXT",
                nullable: false,
                defaultValue: new Guid("00000000-0000-0000-0000-000000000000"));

            // Data is a non-nullable BLOB, so existing chunks get the default array given below
            // rather than NULL. Reading Data from any row therefore never yields NULL.
            migrationBuilder.AddColumn<byte[]>(
                name: "Data",
                table: "FlightStreamChunks",
                type: "BLOB",
                nullable: false,
                defaultValue: new byte[0]);

            // Rows present when this runs get SampleCount 0.
            migrationBuilder.AddColumn<int>(
                name: "SampleCount",
                table: "FlightStreamChunks",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // LastSampleUtc, EventsJson and FinishedUtc are nullable, so they need no default, and
            // rows present when this runs hold NULL in all three.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastSampleUtc",
                table: "FlightStreamChunks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "EventsJson",
                table: "FlightStreamChunks",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FinishedUtc",
                table: "FlightStreamChunks",
                type: "TEXT",
                nullable: true);

            // Take-up rows present when this runs get Jobs 0, so the per-band sums in FiguresAsync
            // count them as adding no jobs.
            migrationBuilder.AddColumn<int>(
                name: "Jobs",
                table: "MarketTakeUpTotals",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);

            // PostedJson and NpcTakenJson are nullable text, so existing snapshots read as NULL
            // for both.
            migrationBuilder.AddColumn<string>(
                name: "PostedJson",
                table: "MarketSnapshots",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "NpcTakenJson",
                table: "MarketSnapshots",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each column Up adds is dropped here, Standing first and the rest in the reverse of
            // Up's order. The values held in those columns are lost.
            migrationBuilder.DropColumn(
                name: "Standing",
                table: "AgreementBids");

            migrationBuilder.DropColumn(
                name: "NpcTakenJson",
                table: "MarketSnapshots");

            migrationBuilder.DropColumn(
                name: "PostedJson",
                table: "MarketSnapshots");

            migrationBuilder.DropColumn(
                name: "Jobs",
                table: "MarketTakeUpTotals");

            migrationBuilder.DropColumn(
                name: "FinishedUtc",
                table: "FlightStreamChunks");

            migrationBuilder.DropColumn(
                name: "EventsJson",
                table: "FlightStreamChunks");

            migrationBuilder.DropColumn(
                name: "LastSampleUtc",
                table: "FlightStreamChunks");

            migrationBuilder.DropColumn(
                name: "SampleCount",
                table: "FlightStreamChunks");

            migrationBuilder.DropColumn(
                name: "Data",
                table: "FlightStreamChunks");

            // After this drop, FlightStreamChunks has none of the six columns Up added to it.
            migrationBuilder.DropColumn(
                name: "CompanyId",
                table: "FlightStreamChunks");
        }
    }
}
