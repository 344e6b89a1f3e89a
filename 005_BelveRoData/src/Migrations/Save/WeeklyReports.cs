using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(BelveRo.Data.SaveDbContext))]
    [Migration("20261112204951_WeeklyReports")]
    /// <inheritdoc />
    public partial class WeeklyReports : Migration
    {
    }
}
