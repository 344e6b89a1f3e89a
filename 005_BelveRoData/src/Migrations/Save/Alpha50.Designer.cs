using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261203021212_Alpha50")]
    public partial class Alpha50 : Migration
    {
    }
}
