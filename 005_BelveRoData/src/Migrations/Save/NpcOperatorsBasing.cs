/*
 * Adds six basing columns and a HomeIcao index to the Operators table of the save database, and
 * undoes both. Up adds the columns and then the index. Down drops the index and then each column,
 * so a rollback restores the earlier table shape.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save;

[DbContext(typeof(SaveDbContext))]
[Migration("20261105145133_NpcOperatorsBasing")]
public partial class NpcOperatorsBasing : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // SQLite has no date type, so the DateTime values are stored as TEXT.
        migrationBuilder.AddColumn<DateTime>(
            name: "BaseCheckedUtc",
            table: "Operators",
            type: "TEXT",
            nullable: true);

        // SQLite does not enforce the 64-character limit on a TEXT column.
        migrationBuilder.AddColumn<string>(
            name: "BaseFboId",
            table: "Operators",
            type: "TEXT",
            maxLength: 64,
            nullable: true);

        // This is the only new column that cannot be null, so every existing operator row gets 0.0
        // here.
        migrationBuilder.AddColumn<double>(
            name: "BaseGallonsPerDay",
            table: "Operators",
            type: "REAL",
            nullable: false,
            defaultValue: 0.0);

        migrationBuilder.AddColumn<DateTime>(
            name: "BaseReviewUtc",
            table: "Operators",
            type: "TEXT",
            nullable: true);

        // A null score stays distinct from a score of zero.
        migrationBuilder.AddColumn<double>(
            name: "BaseScore",
            table: "Operators",
            type: "REAL",
            nullable: true);

        migrationBuilder.AddColumn<DateTime>(
            name: "BasedUtc",
            table: "Operators",
            type: "TEXT",
            nullable: true);

        // The index is not unique, so many operators can share one home airport.
        migrationBuilder.CreateIndex(
            name: "IX_Operators_HomeIcao",
            table: "Operators",
            column: "HomeIcao");
    }

    /// <summary>
    /// Rolling back loses any basing values stored in these columns. HomeIcao itself stays; only
    /// its index goes.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropIndex(
            name: "IX_Operators_HomeIcao",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "BaseCheckedUtc",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "BaseFboId",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "BaseGallonsPerDay",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "BaseReviewUtc",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "BaseScore",
            table: "Operators");

        migrationBuilder.DropColumn(
            name: "BasedUtc",
            table: "Operators");
    }
}
