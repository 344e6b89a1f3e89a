#pragma warning disable CS0612, CS1591
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261203143917_Alpha53")]
    public partial class Alpha53 : Migration
    {
    }
}
