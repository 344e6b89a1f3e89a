/*
 * Lets the trip leg's columns that stay empty until known, and the trip happening's, hold null.
 * SQLite can't alter a column, and these migrations carry no target model for EF to rebuild the
 * table from, so Up rebuilds both tables in SQL as EF would; Down rebuilds them NOT NULL again,
 * an empty value standing for null.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <summary>
    /// TripLeg's arrival, flight number, stand, cabin and OFP columns and TripHappening's outcome
    /// and offer columns are empty until known, so they are nullable.
    /// </summary>
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261216000000_TripEmptyColumns")]
    public partial class TripEmptyColumns : Migration
    {
        private static readonly (string Table, string Columns, string Keys)[] Tables =
        [
            ("TripLegs", """
                "Id" TEXT NOT NULL CONSTRAINT "PK_TripLegs" PRIMARY KEY, "AircraftId" TEXT NULL, "ArrivalFboId" TEXT EMPTY,
                "ArrivalIcao" TEXT EMPTY, "ArrivalStandJson" TEXT EMPTY, "BlockOutUtc" TEXT NULL, "CompanyId" TEXT NOT NULL,
                "CompletedUtc" TEXT NULL, "CreatedUtc" TEXT NOT NULL, "DeletedUtc" TEXT NULL, "FlightLogId" TEXT NULL,
                "FlightNumber" TEXT EMPTY, "FromIcao" TEXT NOT NULL, "HoldUntilUtc" TEXT NULL, "IsOccupied" INTEGER NOT NULL,
                "OfpAlternateIcao" TEXT EMPTY, "OfpDetailsJson" TEXT EMPTY, "OfpGeneratedUtc" TEXT NULL,
                "OfpPlannedBlockMinutes" REAL NULL, "OfpPlannedRampFuelLb" REAL NULL, "OfpRoute" TEXT EMPTY,
                "Sequence" INTEGER NOT NULL, "Status" TEXT NOT NULL, "Stop" INTEGER NULL, "TailCabinJson" TEXT EMPTY,
                "ToIcao" TEXT NOT NULL, "TripId" TEXT NOT NULL, "UpdatedUtc" TEXT NOT NULL, "WindowEndUtc" TEXT NULL,
                "WindowStartUtc" TEXT NULL
                """, """
                , CONSTRAINT "FK_TripLegs_FlightLogs_FlightLogId" FOREIGN KEY ("FlightLogId") REFERENCES "FlightLogs" ("Id"),
                CONSTRAINT "FK_TripLegs_Trips_TripId" FOREIGN KEY ("TripId") REFERENCES "Trips" ("Id") ON DELETE CASCADE
                """),
            ("TripHappenings", """
                "Id" TEXT NOT NULL CONSTRAINT "PK_TripHappenings" PRIMARY KEY, "AnswerByUtc" TEXT NOT NULL,
                "Choice" TEXT NULL, "ClientName" TEXT NOT NULL, "CompanyId" TEXT NOT NULL, "CreatedUtc" TEXT NOT NULL,
                "DefaultChoice" TEXT NULL, "DeletedUtc" TEXT NULL, "FromIcao" TEXT NOT NULL, "Judged" INTEGER NOT NULL,
                "Kind" TEXT NOT NULL, "LegId" TEXT NOT NULL, "Loyalty" REAL NOT NULL, "Minutes" INTEGER NOT NULL,
                "OfferIcao" TEXT EMPTY, "OfferLegsJson" TEXT EMPTY, "OfferPrice" TEXT NULL, "Outcome" TEXT EMPTY, "PostedUtc" TEXT NOT NULL,
                "ResolvedBy" TEXT NULL, "ResolvedUtc" TEXT NULL, "ToIcao" TEXT NOT NULL, "TripId" TEXT NOT NULL,
                "UpdatedUtc" TEXT NOT NULL
                """, ""),
        ];

        private const string Indexes = """
            CREATE INDEX "IX_TripLegs_FlightLogId" ON "TripLegs" ("FlightLogId");
            CREATE INDEX "IX_TripLegs_TripId" ON "TripLegs" ("TripId");
            CREATE INDEX "IX_TripHappenings_AnswerByUtc" ON "TripHappenings" ("AnswerByUtc");
            CREATE INDEX "IX_TripHappenings_Choice_Judged" ON "TripHappenings" ("Choice", "Judged");
            CREATE INDEX "IX_TripHappenings_TripId" ON "TripHappenings" ("TripId");
            """;

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder) => Rebuild(migrationBuilder, nullable: true);

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder) => Rebuild(migrationBuilder, nullable: false);

        // Copies each table into one with its EMPTY columns NULL or NOT NULL, then swaps it in with
        // the foreign keys off, and puts the indexes back, as EF's own SQLite rebuild does.
        private static void Rebuild(MigrationBuilder migrationBuilder, bool nullable)
        {
            foreach (var (table, columns, keys) in Tables)
            {
                var defs = columns.Split(',').Select(d => d.Trim()).Where(d => d.StartsWith('"')).ToList();
                var names = defs.Select(d => d.Split(' ')[0]).ToList();
                var picks = defs.Select((d, i) => !nullable && d.EndsWith("EMPTY") ? $"COALESCE({names[i]}, '')" : names[i]);
                migrationBuilder.Sql($"""
                    CREATE TABLE "ef_temp_{table}" ({columns.Replace("EMPTY", nullable ? "NULL" : "NOT NULL")}{keys});
                    INSERT INTO "ef_temp_{table}" ({string.Join(", ", names)}) SELECT {string.Join(", ", picks)} FROM "{table}";
                    """);
            }
            migrationBuilder.Sql("PRAGMA foreign_keys = 0;", suppressTransaction: true);
            foreach (var (table, _, _) in Tables)
                migrationBuilder.Sql($"""DROP TABLE "{table}"; ALTER TABLE "ef_temp_{table}" RENAME TO "{table}";""");
            migrationBuilder.Sql("PRAGMA foreign_keys = 1;", suppressTransaction: true);
            migrationBuilder.Sql(Indexes);
        }
    }
}
