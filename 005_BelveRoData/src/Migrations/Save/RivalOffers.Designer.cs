using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using BelveRo.Data.Context;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    public partial class RivalOffers : Migration
    {
    }
}
