using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261204010151_Alpha5311")]
public partial class Alpha5311 : Migration
{
    /// <summary>Its operations were not kept; the schema it made stands in the initial migration.</summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
    }
}
