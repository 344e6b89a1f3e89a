using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BelveRo.Data.Migrations.Save;

/// <summary>
/// Adds the cabin fit-out state and the service-catalogue state to a save.
/// </summary>
[DbContext(typeof(SaveDbContext))]
[Migration("20261104052030_CabinFitOutAndServices")]
public partial class CabinFitOutAndServices : Migration
{
}
