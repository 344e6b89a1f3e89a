using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261113084240_ClientCalls")]
    public partial class ClientCalls : Migration
    {
    }
}
