using Microsoft.EntityFrameworkCore.Infrastructure;

namespace BelveRo.Data.Migrations.Save;

internal partial class SaveDbContextModelSnapshot : ModelSnapshot
{
}
