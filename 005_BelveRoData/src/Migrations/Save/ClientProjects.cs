/*
 * Down undoes the ClientProjects migration in a fixed order: the projects table first, then the
 * index, then the ProjectId columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    public partial class ClientProjects : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "ClientProjects"
            );

            // Dropped before ProjectId is removed from ClientAgendaEntries, so that no index still
            // refers to the column.
            migrationBuilder.DropIndex(
                name: "IX_ClientAgendaEntries_ProjectId",
                table: "ClientAgendaEntries"
            );

            migrationBuilder.DropColumn(name: "ProjectId", table: "Contracts");
            migrationBuilder.DropColumn(name: "ProjectId", table: "ClientAgendaEntries");
        }
    }
}
