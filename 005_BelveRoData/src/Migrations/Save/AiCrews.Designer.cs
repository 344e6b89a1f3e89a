using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261105100633_AiCrews")]
    public partial class AiCrews : Migration
    {
    }
}
