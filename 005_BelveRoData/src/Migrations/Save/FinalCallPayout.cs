/*
 * Marks a migration for SaveDbContext; the attributes let the tooling find it by its identifier.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261119122355_FinalCallPayout")]
    public partial class FinalCallPayout : Migration
    {
        /// <summary>Its operations were not kept; the schema it made stands in the initial migration.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        /// <summary>
        /// Parameterless constructor, which the migration tooling uses to create the class.
        /// </summary>
        public FinalCallPayout()
        {
        }
    }
}
