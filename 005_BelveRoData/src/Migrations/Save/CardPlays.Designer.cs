using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261113085156_CardPlays")]
public partial class CardPlays : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<Guid>(
            name: "VouchedByClientId",
            table: "TenderBids",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<string>(
            name: "VouchedByName",
            table: "TenderBids",
            type: "TEXT",
            maxLength: 128,
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "CardIntroductionUtc",
            table: "ClientRelations",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "CardOfferUtc",
            table: "ClientRelations",
            type: "TEXT",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "CardVouchUtc",
            table: "ClientRelations",
            type: "TEXT",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "VouchedByClientId",
            table: "TenderBids");

        migrationBuilder.DropColumn(
            name: "VouchedByName",
            table: "TenderBids");

        migrationBuilder.DropColumn(
            name: "CardIntroductionUtc",
            table: "ClientRelations");

        migrationBuilder.DropColumn(
            name: "CardOfferUtc",
            table: "ClientRelations");

        migrationBuilder.DropColumn(
            name: "CardVouchUtc",
            table: "ClientRelations");
    }
}
