/*
 * Adds a non-null boolean column, stored as SQLite INTEGER, to FlightSessions and a nullable TEXT
 * column to Companies; Down drops the same two columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261210000907_Alpha57")]
    public partial class Alpha57 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default is needed because SQLite can only add a NOT NULL column to a table with
            // existing rows if it has a default.
            migrationBuilder.AddColumn<bool>(
                name: "ServerCabin",
                table: "FlightSessions",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);

            // Being nullable, existing company rows simply hold null here.
            migrationBuilder.AddColumn<string>(
                name: "SimBriefIdentity",
                table: "Companies",
                type: "TEXT",
                maxLength: 64,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards any stored values, so running Up again restores only false and
            // null.
            migrationBuilder.DropColumn(
                name: "ServerCabin",
                table: "FlightSessions");

            migrationBuilder.DropColumn(
                name: "SimBriefIdentity",
                table: "Companies");
        }
    }
}
