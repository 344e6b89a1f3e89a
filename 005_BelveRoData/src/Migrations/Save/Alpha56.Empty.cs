using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    public partial class Alpha56 : Migration
    {
    }
}
