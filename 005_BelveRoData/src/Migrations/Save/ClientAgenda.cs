/*
 * Supplies the save database's rollback step, which Entity Framework Core runs when migrating
 * below this point.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

public partial class ClientAgenda : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.CreateTable(
            name: "ClientAgendaEntries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "TEXT", nullable: false),
                ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                Key = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Title = table.Column<string>(type: "TEXT", maxLength: 256, nullable: false),
                OriginIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                PlaceIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                EventId = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                StartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                PostAtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                LastMomentUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                Importance = table.Column<int>(type: "INTEGER", nullable: false),
                FlexDays = table.Column<double>(type: "REAL", nullable: false),
                TripType = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                Party = table.Column<int>(type: "INTEGER", nullable: false),
                DemandPercent = table.Column<double>(type: "REAL", nullable: false),
                TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_ClientAgendaEntries", x => x.Id);
            });

        migrationBuilder.CreateIndex(
            name: "IX_ClientAgendaEntries_ClientId_StartUtc",
            table: "ClientAgendaEntries",
            columns: new[] { "ClientId", "StartUtc" });

        migrationBuilder.CreateIndex(
            name: "IX_ClientAgendaEntries_RegionId_Status_PostAtUtc",
            table: "ClientAgendaEntries",
            columns: new[] { "RegionId", "Status", "PostAtUtc" });
    }

    /// <summary>Drops the <em>ClientAgendaEntries</em> table.</summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
        // Any agenda rows still stored are lost along with the table.
        migrationBuilder.DropTable(name: "ClientAgendaEntries");
    }
}
