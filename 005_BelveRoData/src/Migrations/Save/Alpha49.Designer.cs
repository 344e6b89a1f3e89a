using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261126013418_Alpha49")]
public partial class Alpha49 : Migration
{}
