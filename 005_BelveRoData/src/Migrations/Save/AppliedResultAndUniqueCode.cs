/*
 * Migrates the schema by adding a nullable text column to flight logs, then enforcing one airline
 * code per active company. The SQL update has to run before the index is created, because a unique
 * index can't be built while two active rows share a code. Down reverses only the schema changes.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <summary>
    /// Adds the nullable <c>AppliedResultJson</c> column to flight logs; existing rows stay null. Also clears
    /// duplicate airline codes among non-deleted companies (first by <c>CreatedUtc</c>, then <c>Id</c>, keeps its
    /// code) and adds a partial unique index on a non-null, non-deleted airline code.
    /// </summary>
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261106031413_AppliedResultAndUniqueCode")]
    public partial class AppliedResultAndUniqueCode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is nullable, existing rows need no default and keep null.
            migrationBuilder.AddColumn<string>(
                name: "AppliedResultJson",
                table: "FlightLogs",
                type: "TEXT",
                nullable: true);

            // The earliest active company by CreatedUtc, then Id, keeps a duplicated code; the others are cleared.
            migrationBuilder.Sql(@"UPDATE ""Companies"" SET ""AirlineCode"" = NULL
WHERE ""DeletedUtc"" IS NULL AND ""AirlineCode"" IS NOT NULL AND EXISTS (
    SELECT 1 FROM ""Companies"" AS o
    WHERE o.""AirlineCode"" = ""Companies"".""AirlineCode"" AND o.""DeletedUtc"" IS NULL AND o.""Id"" <> ""Companies"".""Id""
      AND (o.""CreatedUtc"" < ""Companies"".""CreatedUtc"" OR (o.""CreatedUtc"" = ""Companies"".""CreatedUtc"" AND o.""Id"" < ""Companies"".""Id"")));");

            // Example: if two active companies both hold code "AB" and were created at T1 < T2,
            // the update cleared the later one, so this succeeds. Deleted rows fall outside the
            // filter and may still share codes.
            migrationBuilder.CreateIndex(
                name: "IX_Companies_ActiveAirlineCode",
                table: "Companies",
                column: "AirlineCode",
                unique: true,
                filter: "\"AirlineCode\" IS NOT NULL AND \"DeletedUtc\" IS NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index goes first, reversing the order used in Up.
            migrationBuilder.DropIndex(
                name: "IX_Companies_ActiveAirlineCode",
                table: "Companies");

            // Dropping the column discards every stored result.
            migrationBuilder.DropColumn(
                name: "AppliedResultJson",
                table: "FlightLogs");
        }
    }
}
