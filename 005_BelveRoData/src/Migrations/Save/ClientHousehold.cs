#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    public partial class ClientHousehold : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
    }
}
