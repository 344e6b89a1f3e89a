/*
 * Up adds one nullable column to Trips and seven columns to Clients, then indexes the new Trips
 * column. Down undoes the same steps and drops the index before its column. The Entity Framework
 * Core migration runner calls Up when applying and Down when reverting, and the attributes bind
 * this class to SaveDbContext and its ordering id. Guid and DateTime values are stored as SQLite
 * TEXT.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <summary>
    /// Client intent + agenda-linked trips.
    /// ADDITIVE: new columns + one plain index, zero backfill — every
    /// existing client row reads its Intent as "Home" and the remaining
    /// new columns as null.
    /// </summary>
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261118164310_ClientIntent")]
    public partial class ClientIntent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so SQLite can add it to a populated table without a default, and existing
            // trips read null.
            migrationBuilder.AddColumn<Guid>(
                name: "AgendaEntryId",
                table: "Trips",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "AgendaThroughUtc",
                table: "Clients",
                type: "TEXT",
                nullable: true);

            // SQLite cannot add a NOT NULL column to existing rows without a default, so
            // defaultValue is what lets this succeed. The 32-character limit lives in the model
            // only, because SQLite does not enforce TEXT lengths.
            migrationBuilder.AddColumn<string>(
                name: "Intent",
                table: "Clients",
                type: "TEXT",
                maxLength: 32,
                nullable: false,
                defaultValue: "Home");

            migrationBuilder.AddColumn<Guid>(
                name: "IntentEntryId",
                table: "Clients",
                type: "TEXT",
                nullable: true);

            // As with Intent, the 8-character limit is a model rule that SQLite itself will not
            // check.
            migrationBuilder.AddColumn<string>(
                name: "IntentPlaceIcao",
                table: "Clients",
                type: "TEXT",
                maxLength: 8,
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "IntentSinceUtc",
                table: "Clients",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "IntentTripId",
                table: "Clients",
                type: "TEXT",
                nullable: true);

            migrationBuilder.AddColumn<DateTime>(
                name: "IntentUntilUtc",
                table: "Clients",
                type: "TEXT",
                nullable: true);

            // Not unique, so several trips may share one agenda entry.
            migrationBuilder.CreateIndex(
                name: "IX_Trips_AgendaEntryId",
                table: "Trips",
                column: "AgendaEntryId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Runs before the AgendaEntryId drop so the index never refers to a missing column.
            migrationBuilder.DropIndex(
                name: "IX_Trips_AgendaEntryId",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "AgendaEntryId",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "AgendaThroughUtc",
                table: "Clients");

            // Stored intent values are lost here, and a later Up resets every client to "Home".
            migrationBuilder.DropColumn(
                name: "Intent",
                table: "Clients");

            migrationBuilder.DropColumn(
                name: "IntentEntryId",
                table: "Clients");

            migrationBuilder.DropColumn(
                name: "IntentPlaceIcao",
                table: "Clients");

            migrationBuilder.DropColumn(
                name: "IntentSinceUtc",
                table: "Clients");

            migrationBuilder.DropColumn(
                name: "IntentTripId",
                table: "Clients");

            migrationBuilder.DropColumn(
                name: "IntentUntilUtc",
                table: "Clients");
        }
    }
}
