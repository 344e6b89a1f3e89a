/*
 * Up adds two nullable Guid columns to Clients and Down drops exactly those two, so reverting
 * restores the earlier table shape.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(SaveDbContext))]
    [Migration("20261118202657_ClientReferralTrust")]
    public partial class ClientReferralTrust : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no native Guid type, so the value is stored as TEXT; being nullable,
            // existing rows simply get null.
            migrationBuilder.AddColumn<Guid>(
                name: "ReferredById",
                table: "Clients",
                type: "TEXT",
                nullable: true);

            // Added as a plain column, with no foreign key or index.
            migrationBuilder.AddColumn<Guid>(
                name: "ReferredForCompanyId",
                table: "Clients",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any values already stored in these columns.
            migrationBuilder.DropColumn(
                name: "ReferredById",
                table: "Clients");

            migrationBuilder.DropColumn(
                name: "ReferredForCompanyId",
                table: "Clients");
        }
    }
}
