/*
 * Supplies the save database's rollback step, which Entity Framework Core runs when migrating
 * below this point.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

public partial class ClientAgenda : Migration {
    /// <summary>Drops the <em>ClientAgendaEntries</em> table.</summary>
    protected override void Down(MigrationBuilder migrationBuilder) {
        // Any agenda rows still stored are lost along with the table.
        migrationBuilder.DropTable(name: "ClientAgendaEntries");
    }
}
