/*
 * Extends the Clients table in one step: a NOT NULL integer column is added with zero filled in
 * for existing rows, followed by a virtual column that SQLite recomputes on each read from the
 * Profile JSON, and Down drops them in reverse order.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261203143917_Alpha53")]
    public partial class Alpha53 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The zero default lets SQLite add a NOT NULL column to a table that already holds
            // rows.
            migrationBuilder.AddColumn<int>(
                name: "BandShift",
                table: "Clients",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
            // With stored false nothing is written to disk, and json_extract yields NULL when
            // Profile or its States member is absent, hence nullable.
            migrationBuilder.AddColumn<string>(
                name: "StatesJson",
                table: "Clients",
                type: "TEXT",
                nullable: true,
                computedColumnSql: "json_extract(\"Profile\", '$.States')",
                stored: false);
        }
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the computed column first mirrors Up in reverse.
            migrationBuilder.DropColumn(
                name: "StatesJson",
                table: "Clients");
            migrationBuilder.DropColumn(
                name: "BandShift",
                table: "Clients");
        }
    }
}
