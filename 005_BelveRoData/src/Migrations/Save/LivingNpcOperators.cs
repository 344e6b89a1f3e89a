/*
 * Extends the save database schema in one reversible step: Up adds columns to Operators,
 * OperatorAircraft, MarketRegions, Clients and AircraftListings, and Down drops the same columns
 * in the same order. Every new column is either nullable or non-nullable with a default, so rows
 * already in a save stay valid and load with zeroed counters and null timestamps. The DbContext
 * attribute binds the step to SaveDbContext, and Entity Framework Core applies it once, recording
 * its ID in the migrations history table.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261105100840_LivingNpcOperators")]
    public partial class LivingNpcOperators : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // DateTime columns are stored as TEXT, the form the SQLite provider uses for dates;
            // because this column and BooksFromUtc below are nullable, existing operators read
            // null here.
            migrationBuilder.AddColumn<DateTime>(
                name: "BookedThroughUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);
            migrationBuilder.AddColumn<DateTime>(
                name: "BooksFromUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);
            // Decimal amounts are also stored as TEXT, so SQLite compares them as strings rather
            // than numbers; the 0m default fills Cash on every existing operator, since SQLite
            // cannot add a NOT NULL column without one.
            migrationBuilder.AddColumn<decimal>(
                name: "Cash",
                table: "Operators",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);
            // Integer counters start at 0 on existing rows; StrugglingDays below follows the same
            // pattern.
            migrationBuilder.AddColumn<int>(
                name: "DaysInRed",
                table: "Operators",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
            migrationBuilder.AddColumn<DateTime>(
                name: "FoldedUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);
            migrationBuilder.AddColumn<DateTime>(
                name: "FoundedUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);
            // The 32-character maxLength is model metadata only, because SQLite does not enforce
            // lengths on TEXT columns.
            migrationBuilder.AddColumn<string>(
                name: "Health",
                table: "Operators",
                type: "TEXT",
                maxLength: 32,
                nullable: true);
            migrationBuilder.AddColumn<DateTime>(
                name: "LastTradeUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);
            migrationBuilder.AddColumn<int>(
                name: "StrugglingDays",
                table: "Operators",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
            // UtilizationPercent is the only REAL column in this step that may be null, so
            // existing operators read no value rather than 0.0.
            migrationBuilder.AddColumn<double>(
                name: "UtilizationPercent",
                table: "Operators",
                type: "REAL",
                nullable: true);
            // The four Window totals are non-nullable with zero defaults, while WindowUtc is
            // nullable, so an existing operator starts with 0.0 block hours, 0.0 jobs, 0m costs,
            // 0m revenue and no WindowUtc value.
            migrationBuilder.AddColumn<double>(
                name: "WindowBlockHours",
                table: "Operators",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);
            migrationBuilder.AddColumn<decimal>(
                name: "WindowCosts",
                table: "Operators",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);
            // WindowJobs is a double rather than an int, so fractional counts can be stored.
            migrationBuilder.AddColumn<double>(
                name: "WindowJobs",
                table: "Operators",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);
            migrationBuilder.AddColumn<decimal>(
                name: "WindowRevenue",
                table: "Operators",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);
            migrationBuilder.AddColumn<DateTime>(
                name: "WindowUtc",
                table: "Operators",
                type: "TEXT",
                nullable: true);
            // Existing OperatorAircraft rows gain 0.0 airframe hours and a 0m monthly charge by
            // default.
            migrationBuilder.AddColumn<double>(
                name: "AirframeHours",
                table: "OperatorAircraft",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);
            migrationBuilder.AddColumn<decimal>(
                name: "MonthlyCharge",
                table: "OperatorAircraft",
                type: "TEXT",
                nullable: false,
                defaultValue: 0m);
            migrationBuilder.AddColumn<DateTime>(
                name: "RentCheaperFromUtc",
                table: "OperatorAircraft",
                type: "TEXT",
                nullable: true);
            // YearBuilt defaults to 0, so aircraft saved before this step read 0 rather than a
            // real year until their row is written again.
            migrationBuilder.AddColumn<int>(
                name: "YearBuilt",
                table: "OperatorAircraft",
                type: "INTEGER",
                nullable: false,
                defaultValue: 0);
            // NpcTurnedAway starts at 0.0 on existing regions, and OperatorsSettledUtc below stays
            // null.
            migrationBuilder.AddColumn<double>(
                name: "NpcTurnedAway",
                table: "MarketRegions",
                type: "REAL",
                nullable: false,
                defaultValue: 0.0);
            migrationBuilder.AddColumn<DateTime>(
                name: "OperatorsSettledUtc",
                table: "MarketRegions",
                type: "TEXT",
                nullable: true);
            migrationBuilder.AddColumn<DateTime>(
                name: "LookingUntilUtc",
                table: "Clients",
                type: "TEXT",
                nullable: true);
            // Guid values are stored as TEXT; only the column is created here, with no index or
            // foreign key tying it to Operators rows.
            migrationBuilder.AddColumn<Guid>(
                name: "UsualOperatorId",
                table: "Clients",
                type: "TEXT",
                nullable: true);
            migrationBuilder.AddColumn<DateTime>(
                name: "WinBackUntilUtc",
                table: "Clients",
                type: "TEXT",
                nullable: true);
            // AircraftListings gains a single nullable timestamp, which is null on every listing
            // already saved.
            migrationBuilder.AddColumn<DateTime>(
                name: "SoldToOperatorUtc",
                table: "AircraftListings",
                type: "TEXT",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down removes each column Up added, in the same order, and the values stored in them
            // are lost; reapplying Up afterwards restores the columns with defaults or null, not
            // the earlier data.
            migrationBuilder.DropColumn(
                name: "BookedThroughUtc",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "BooksFromUtc",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "Cash",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "DaysInRed",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "FoldedUtc",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "FoundedUtc",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "Health",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "LastTradeUtc",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "StrugglingDays",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "UtilizationPercent",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "WindowBlockHours",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "WindowCosts",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "WindowJobs",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "WindowRevenue",
                table: "Operators");
            migrationBuilder.DropColumn(
                name: "WindowUtc",
                table: "Operators");
            // The aircraft, region, client and listing drops that follow mirror the second half of
            // Up.
            migrationBuilder.DropColumn(
                name: "AirframeHours",
                table: "OperatorAircraft");
            migrationBuilder.DropColumn(
                name: "MonthlyCharge",
                table: "OperatorAircraft");
            migrationBuilder.DropColumn(
                name: "RentCheaperFromUtc",
                table: "OperatorAircraft");
            migrationBuilder.DropColumn(
                name: "YearBuilt",
                table: "OperatorAircraft");
            migrationBuilder.DropColumn(
                name: "NpcTurnedAway",
                table: "MarketRegions");
            migrationBuilder.DropColumn(
                name: "OperatorsSettledUtc",
                table: "MarketRegions");
            migrationBuilder.DropColumn(
                name: "LookingUntilUtc",
                table: "Clients");
            migrationBuilder.DropColumn(
                name: "UsualOperatorId",
                table: "Clients");
            migrationBuilder.DropColumn(
                name: "WinBackUntilUtc",
                table: "Clients");
            // This last drop matches the last column added in Up, so after Down the five tables
            // are back to the columns they held before this step.
            migrationBuilder.DropColumn(
                name: "SoldToOperatorUtc",
                table: "AircraftListings");
        }
    }
}
