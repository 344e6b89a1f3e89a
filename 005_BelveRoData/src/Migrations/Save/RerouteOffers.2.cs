using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelveRo.Data.Migrations.Save;

/// <summary>
/// Save-database migration that reroutes active contract offers without changing the schema.
/// </summary>
[DbContext(typeof(SaveDbContext))]
[Migration("20261111151854_RerouteOffers")]
public partial class RerouteOffers : Migration {
}
