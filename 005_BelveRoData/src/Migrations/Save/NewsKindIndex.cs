/*
 * Up creates a two-column index on NewsItems and Down drops it by the same name, so the two steps
 * must stay in step.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261121000640_NewsKindIndex")]
    public partial class NewsKindIndex : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Kind leads, so the index serves filtering on Kind alone or Kind plus time order, but
            // not AtUtc alone.
            migrationBuilder.CreateIndex(
                name: "IX_NewsItems_Kind_AtUtc",
                table: "NewsItems",
                columns: new[] { "Kind", "AtUtc" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name and table must match those in Up, or the rollback cannot find the index.
            migrationBuilder.DropIndex(
                name: "IX_NewsItems_Kind_AtUtc",
                table: "NewsItems");
        }
    }
}
