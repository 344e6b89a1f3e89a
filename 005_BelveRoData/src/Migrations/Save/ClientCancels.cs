/*
 * Up runs when the migration is applied and Down when it is reverted, so the two must stay mirror
 * images for a rollback to restore the earlier schema. The Migration id orders this step within
 * the save context's history.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261119170138_ClientCancels")]
    public partial class ClientCancels : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every new column is nullable, so existing trips get NULL and need no default value.
            migrationBuilder.AddColumn<string>(
                name: "ClientCancelDue",
                table: "Trips",
                type: "TEXT",
                maxLength: 32,
                nullable: true);

            // SQLite does not enforce a length on TEXT, so the 32 limit is kept only by the EF
            // model.
            migrationBuilder.AddColumn<string>(
                name: "ClientCancelReason",
                table: "Trips",
                type: "TEXT",
                maxLength: 32,
                nullable: true);

            // SQLite has no date type, so EF Core stores these DateTime values as TEXT.
            migrationBuilder.AddColumn<DateTime>(
                name: "ClientCancelsAtUtc",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "FeeWaivedUtc",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            // Cancellation time leads the key, so lookups by time, optionally narrowed by Status,
            // can use the index, but lookups by Status alone cannot.
            migrationBuilder.CreateIndex(
                name: "IX_Trips_ClientCancelsAtUtc_Status",
                table: "Trips",
                columns: new[] { "ClientCancelsAtUtc", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because it covers ClientCancelsAtUtc, which is removed
            // below.
            migrationBuilder.DropIndex(
                name: "IX_Trips_ClientCancelsAtUtc_Status",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "ClientCancelDue",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "ClientCancelReason",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "ClientCancelsAtUtc",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "FeeWaivedUtc",
                table: "Trips");
        }
    }
}
