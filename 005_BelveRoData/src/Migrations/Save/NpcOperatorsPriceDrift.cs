using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261105134052_NpcOperatorsPriceDrift")]
    public partial class NpcOperatorsPriceDrift : Migration
    {
        /// <summary>Its operations were not kept; the schema it made stands in the initial migration.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }
    }
}
