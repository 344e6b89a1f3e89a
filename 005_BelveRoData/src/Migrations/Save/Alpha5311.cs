using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261204010151_Alpha5311")]
public partial class Alpha5311 : Migration
{
}
