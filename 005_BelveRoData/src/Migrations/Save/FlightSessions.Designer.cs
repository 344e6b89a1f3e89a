using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261028000000_FlightSessions")]
    public partial class FlightSessions : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "FlightTrackPoints",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AltitudeFt = table.Column<double>(type: "REAL", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    GroundSpeedKt = table.Column<double>(type: "REAL", nullable: false),
                    HeadingDeg = table.Column<double>(type: "REAL", nullable: false),
                    Latitude = table.Column<double>(type: "REAL", nullable: false),
                    Longitude = table.Column<double>(type: "REAL", nullable: false),
                    OnGround = table.Column<bool>(type: "INTEGER", nullable: false),
                    Phase = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ReceivedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    WallUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlightTrackPoints", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_FlightTrackPoints_SessionId_WallUtc",
                table: "FlightTrackPoints",
                columns: new[] { "SessionId", "WallUtc" });

            migrationBuilder.CreateTable(
                name: "FlightTraces",
                columns: table => new
                {
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    SampleCount = table.Column<int>(type: "INTEGER", nullable: false),
                    UploadedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlightTraces", x => x.SessionId);
                });

            migrationBuilder.CreateTable(
                name: "FlightSessions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AltitudeFt = table.Column<double>(type: "REAL", nullable: true),
                    BlockOutUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ClientFlightId = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FinishedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FlightLogId = table.Column<Guid>(type: "TEXT", nullable: true),
                    GroundSpeedKt = table.Column<double>(type: "REAL", nullable: true),
                    HeadingDeg = table.Column<double>(type: "REAL", nullable: true),
                    LastPointUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastReportUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSampleUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastSequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Latitude = table.Column<double>(type: "REAL", nullable: true),
                    LegId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LegResult = table.Column<string>(type: "TEXT", nullable: true),
                    LiveShare = table.Column<double>(type: "REAL", nullable: true),
                    Longitude = table.Column<double>(type: "REAL", nullable: true),
                    OpenedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Phase = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    PositionCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Problems = table.Column<string>(type: "TEXT", nullable: true),
                    Purpose = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RecordingUploadedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RecordingWanted = table.Column<bool>(type: "INTEGER", nullable: false),
                    ResultNote = table.Column<string>(type: "TEXT", nullable: true),
                    ReviewNote = table.Column<string>(type: "TEXT", nullable: true),
                    ReviewedBy = table.Column<string>(type: "TEXT", maxLength: 256, nullable: true),
                    ReviewedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SettlementNote = table.Column<string>(type: "TEXT", nullable: true),
                    SettlementOutcome = table.Column<string>(type: "TEXT", nullable: true),
                    SettlementPenalty = table.Column<decimal>(type: "TEXT", nullable: true),
                    SettlementRevenue = table.Column<decimal>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Suspended = table.Column<bool>(type: "INTEGER", nullable: false),
                    TrackJson = table.Column<string>(type: "TEXT", nullable: true),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Streamed = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlightSessions", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_FlightSessions_CompanyId_ClientFlightId",
                table: "FlightSessions",
                columns: new[] { "CompanyId", "ClientFlightId" });

            migrationBuilder.CreateIndex(
                name: "IX_FlightSessions_Status_FinishedUtc",
                table: "FlightSessions",
                columns: new[] { "Status", "FinishedUtc" });

            migrationBuilder.CreateTable(
                name: "FlightRecordings",
                columns: table => new
                {
                    SessionId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Data = table.Column<byte[]>(type: "BLOB", nullable: false),
                    UploadedUtc = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FlightRecordings", x => x.SessionId);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "FlightRecordings");

            migrationBuilder.DropTable(
                name: "FlightSessions");

            migrationBuilder.DropTable(
                name: "FlightTraces");

            migrationBuilder.DropTable(
                name: "FlightTrackPoints");
        }
    }
}
