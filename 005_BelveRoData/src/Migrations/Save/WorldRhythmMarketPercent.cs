/*
 * Declares an Entity Framework Core migration bound to SaveDbContext, which tooling discovers
 * through its attributes and orders by the timestamped identifier.
 */
namespace BelveRo.Data.Migrations.Save
{
    using Microsoft.EntityFrameworkCore.Infrastructure;
    using Microsoft.EntityFrameworkCore.Migrations;
    
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261105100938_WorldRhythmMarketPercent")]
    public partial class WorldRhythmMarketPercent : Migration
    {
        /// <summary>Its operations were not kept; the schema it made stands in the initial migration.</summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
        }

        #region Constructors and Destructors
        
        /// <summary>
        /// Parameterless constructor, so tooling can create the migration; it only calls the base
        /// constructor.
        /// </summary>
        public WorldRhythmMarketPercent() : 
                base()
        {
        }
        
        #endregion
    }
}
