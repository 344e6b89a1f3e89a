/*
 * Creates the FlightStreamChunks table, with two required integer columns keyed together.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261205000000_Alpha54")]
public partial class Alpha54 : Migration
{
    /// <summary>
    /// Because the primary key is composite, a sequence number can repeat across sessions, but
    /// inserting an existing (SessionId, Sequence) pair again fails.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder) => migrationBuilder.CreateTable("FlightStreamChunks", t => new
    {
        SessionId = t.Column<int>(type: "INTEGER", nullable: false),
        Sequence = t.Column<int>(type: "INTEGER", nullable: false)
    }, constraints: table => table.PrimaryKey("PK_FlightStreamChunks", x => new
    {
        x.SessionId,
        x.Sequence
    }));
}
