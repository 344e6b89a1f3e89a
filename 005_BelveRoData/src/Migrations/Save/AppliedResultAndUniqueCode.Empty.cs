#pragma warning disable CA1861
#pragma warning restore CA1814
namespace BelveRo.Data.Migrations.Save;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

/// <inheritdoc />
public partial class AppliedResultAndUniqueCode : Migration {
}
