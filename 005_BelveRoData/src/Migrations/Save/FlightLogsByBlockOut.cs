/*
 * Creates a composite index on FlightLogs over CompanyId then BlockOutUtc when applied, and drops
 * it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261119061935_FlightLogsByBlockOut")]
public partial class FlightLogsByBlockOut : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // CompanyId leads, so the index can serve company lookups narrowed by a BlockOutUtc range.
        migrationBuilder.CreateIndex(
            name: "IX_FlightLogs_CompanyId_BlockOutUtc",
            table: "FlightLogs",
            columns: new[] { "CompanyId", "BlockOutUtc" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Name and table must match those in Up, or rollback cannot find the index.
        migrationBuilder.DropIndex(
            name: "IX_FlightLogs_CompanyId_BlockOutUtc",
            table: "FlightLogs");
    }
}
