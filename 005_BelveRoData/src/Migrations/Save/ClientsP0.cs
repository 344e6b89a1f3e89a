/*
 * Extends the client schema with spend and trip columns, then fills them from existing history. Up
 * adds the columns and a composite index, then runs one SQL update that computes each relation's
 * spend and latest settled trip. Down drops the index first, then the four columns, discarding
 * their values.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
	/// <summary>
	/// Adds client spend and trip tracking: SpentThisYear on Clients, and
	/// LastTripUtc, LifetimeSpend and LoyaltyFadedUtc on ClientRelations,
	/// with an index on company and last trip. Existing rows are backfilled
	/// from the recorded trip and ledger history.
	/// </summary>
	[DbContext(typeof(SaveDbContext))]
	[Migration("20261118112656_ClientsP0")]
	public partial class ClientsP0 : Migration
	{
		protected override void Up(MigrationBuilder migrationBuilder)
		{
			// Non-nullable, so existing rows get the default 0; the backfill never sets
			// SpentThisYear, so it stays 0.
			migrationBuilder.AddColumn<decimal>(
				name: "SpentThisYear",
				table: "Clients",
				type: "TEXT",
				nullable: false,
				defaultValue: 0m);

			// Nullable, so a relation with no settled trip keeps null after the backfill.
			migrationBuilder.AddColumn<DateTime>(
				name: "LastTripUtc",
				table: "ClientRelations",
				type: "TEXT",
				nullable: true);

			migrationBuilder.AddColumn<decimal>(
				name: "LifetimeSpend",
				table: "ClientRelations",
				type: "TEXT",
				nullable: false,
				defaultValue: 0m);

			// Never set by this migration, so every existing relation starts with null.
			migrationBuilder.AddColumn<DateTime>(
				name: "LoyaltyFadedUtc",
				table: "ClientRelations",
				type: "TEXT",
				nullable: true);

			// The backfill matches spend on the ledger entry's CompanyId but the last trip on the
			// trip's CompanyId. A relation with no matching entries gets 0 through COALESCE.
			migrationBuilder.CreateIndex(
				name: "IX_ClientRelations_CompanyId_LastTripUtc",
				table: "ClientRelations",
				columns: new[] { "CompanyId", "LastTripUtc" });

			// Backfill the history that already happened. LifetimeSpend is the sum
			// of the CharterRevenue ledger entries joined through the client's Trips,
			// per company. LastTripUtc is the latest trip that settled.
			migrationBuilder.Sql(@"UPDATE ""ClientRelations"" SET
  ""LifetimeSpend"" = CAST(COALESCE((SELECT SUM(CAST(l.""Amount"" AS REAL)) FROM ""LedgerEntries"" l JOIN ""Trips"" t ON t.""Id"" = l.""TripId""
     WHERE l.""Category"" = 'CharterRevenue' AND t.""ClientId"" = ""ClientRelations"".""ClientId"" AND l.""CompanyId"" = ""ClientRelations"".""CompanyId""), 0) AS TEXT),
  ""LastTripUtc"" = (SELECT MAX(t.""SettledUtc"") FROM ""Trips"" t
     WHERE t.""ClientId"" = ""ClientRelations"".""ClientId"" AND t.""CompanyId"" = ""ClientRelations"".""CompanyId"" AND t.""SettledUtc"" IS NOT NULL);");
		}

		protected override void Down(MigrationBuilder migrationBuilder)
		{
			// The index covers LastTripUtc, so it is dropped before that column.
			migrationBuilder.DropIndex(name: "IX_ClientRelations_CompanyId_LastTripUtc", table: "ClientRelations");
			migrationBuilder.DropColumn(name: "SpentThisYear", table: "Clients");
			migrationBuilder.DropColumn(name: "LastTripUtc", table: "ClientRelations");
			migrationBuilder.DropColumn(name: "LifetimeSpend", table: "ClientRelations");
			migrationBuilder.DropColumn(name: "LoyaltyFadedUtc", table: "ClientRelations");
		}
	}
}
