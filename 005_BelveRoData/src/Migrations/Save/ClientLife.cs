/*
 * Adds three nullable columns, one to Trips and two to ClientRelations, and Down drops those same
 * three, so both methods must change together.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261112204752_ClientLife")]
    public partial class ClientLife : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column leaves existing trips null and needs no default value.
            migrationBuilder.AddColumn<string>(
                name: "ReferredByName",
                table: "Trips",
                type: "TEXT",
                maxLength: 128,
                nullable: true);

            // SQLite has no date type, so DateTime values go in TEXT columns.
            migrationBuilder.AddColumn<DateTime>(
                name: "LastReferralUtc",
                table: "ClientRelations",
                type: "TEXT",
                nullable: true);

            // Existing client relations start with no due date.
            migrationBuilder.AddColumn<DateTime>(
                name: "ReferralDueUtc",
                table: "ClientRelations",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a column discards whatever referral data it held.
            migrationBuilder.DropColumn(
                name: "ReferredByName",
                table: "Trips");

            migrationBuilder.DropColumn(
                name: "LastReferralUtc",
                table: "ClientRelations");

            migrationBuilder.DropColumn(
                name: "ReferralDueUtc",
                table: "ClientRelations");
        }
    }
}
