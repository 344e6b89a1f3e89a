using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

// ReSharper disable once InconsistentNaming
public partial class CardPlays : Migration
{
}
