/*
 * Registers an EF Core migration for the save-data context, ordered by its timestamped identifier.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BelveRo.Data;

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261204061500_Alpha5312")]
    public partial class Alpha5312 : Migration
    {
        /// <summary>Its operations were not kept; the schema it made stands in the initial migration.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// EF Core creates migrations through a parameterless constructor.
        /// </summary>
        public Alpha5312() { }
    }
}
