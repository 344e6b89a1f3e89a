/*
 * Creates the save database as it stood before the first kept migration, so that a fresh file
 * migrates up to the current model: the later migrations then add their own tables, columns and
 * indexes in their order.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <inheritdoc />
    [DbContext(typeof(SaveDbContext))]
    [Migration("20261027000000_Initial")]
    public partial class Initial : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Every Guid column in this migration is stored as TEXT. Decimals such as
            // MaintenanceReserve, RentalEarned and RentOutHourlyRate are TEXT as well, which keeps
            // their exact digits in SQLite. Doubles are REAL, and bools are INTEGER 0 or 1. The
            // maxLength values are limits in the model only: SQLite does not enforce a length on
            // TEXT, so a longer registration or ICAO code is stored as given unless the
            // application checks it first.
            migrationBuilder.CreateTable(
                name: "Aircraft",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftTypeId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AirframeHours = table.Column<double>(type: "REAL", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConditionPercent = table.Column<double>(type: "REAL", nullable: false),
                    Cycles = table.Column<int>(type: "INTEGER", nullable: false),
                    DeliveryDueUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FuelOnBoardGal = table.Column<double>(type: "REAL", nullable: true),
                    FuelOrderAirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    FuelOrderFboId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    FuelOrderGal = table.Column<double>(type: "REAL", nullable: false),
                    InFlightSinceUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    InMaintenanceUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastEngineHours = table.Column<double>(type: "REAL", nullable: false),
                    LastEngineUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastMajorHours = table.Column<double>(type: "REAL", nullable: false),
                    LastMajorUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LastMinorHours = table.Column<double>(type: "REAL", nullable: false),
                    LastMinorUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    LocationIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    MaintenanceReserve = table.Column<decimal>(type: "TEXT", nullable: false),
                    Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    Tenure = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    WearCheckedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    YearBuilt = table.Column<int>(type: "INTEGER", nullable: false),
                    RentOutCheckedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RentOutHourlyRate = table.Column<decimal>(type: "TEXT", nullable: true),
                    RentalEarned = table.Column<decimal>(type: "TEXT", nullable: false),
                    RentedFromAircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RentedOutHours = table.Column<double>(type: "REAL", nullable: false),
                    RentedOutSinceUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RentedOutTo = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    RentedOutUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    PayloadCapacityKg = table.Column<int>(type: "INTEGER", nullable: true),
                    GuardFromUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // The table gives Id no database default, so every insert has to carry its own
                    // Guid.
                    table.PrimaryKey("PK_Aircraft", x => x.Id);
                    // Restrict makes the database refuse to delete an AircraftTypes row while any
                    // aircraft still points at it. SQLite accepts this reference even though
                    // AircraftTypes is created further down, because a parent table only has to
                    // exist by the time rows are written.
                    table.ForeignKey(
                        name: "FK_Aircraft_AircraftTypes_AircraftTypeId",
                        column: x => x.AircraftTypeId,
                        principalTable: "AircraftTypes",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                    // Cascade removes a company's aircraft only when the Companies row itself is
                    // deleted. Setting DeletedUtc on a company is an update, not a delete, so its
                    // aircraft stay in place.
                    table.ForeignKey(
                        name: "FK_Aircraft_Companies_CompanyId",
                        column: x => x.CompanyId,
                        principalTable: "Companies",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Listings keep Seller and TypeName as plain text rather than keys, so nothing in the
            // database ties a listing to an AircraftTypes row or to an operator. RentedByCompanyId
            // is the only company reference. It is nullable and has no foreign key. AskingPrice is
            // a decimal stored as TEXT, and ListedUtc and ExpiresUtc are both required, so every
            // listing carries both times.
            migrationBuilder.CreateTable(
                name: "AircraftListings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AirframeHours = table.Column<double>(type: "REAL", nullable: false),
                    AskingPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    ConditionPercent = table.Column<double>(type: "REAL", nullable: false),
                    Cycles = table.Column<int>(type: "INTEGER", nullable: false),
                    ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ListedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LocationIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    Seller = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    TypeName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    YearBuilt = table.Column<int>(type: "INTEGER", nullable: false),
                    RentedByCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AircraftListings", x => x.Id);
                });

            // AircraftId, CompanyId, OperatorAircraftId and OperatorId are all required Guids, and
            // none has a foreign key. The database therefore does not check them against Aircraft,
            // Companies, OperatorAircraft or Operators, and deleting any of those rows leaves
            // rentals untouched. OwnerAircraftId, OwnerCompanyId and ListingId are nullable.
            // DailyRate, HourlyRate, Deposit and Paid are required decimals, and DamagePoints is a
            // required REAL that starts at whatever the insert supplies.
            migrationBuilder.CreateTable(
                name: "AircraftRentals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    DailyRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    Deposit = table.Column<decimal>(type: "TEXT", nullable: false),
                    EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HomeIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    HourlyRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    OperatorAircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    PaidThroughUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ListingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DamagePoints = table.Column<double>(type: "REAL", nullable: false),
                    OwnerAircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OwnerCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Paid = table.Column<decimal>(type: "TEXT", nullable: false),
                    RecalledUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AircraftRentals", x => x.Id);
                });

            // Most performance figures here are nullable REAL or INTEGER columns, so a type can be
            // stored with gaps in range, speed, runway or cabin data. Class, Icao, InProduction,
            // JetCardName, Notes, ReferenceModel, SourceType and Sources are required text.
            // StandUpCabin is a nullable bool, so it holds NULL, 0 or 1. The indexes below make
            // JetCardName unique but leave Icao non-unique, so two types may share an ICAO code
            // but not a jet card name.
            migrationBuilder.CreateTable(
                name: "AircraftTypes",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CabinHeightIn = table.Column<double>(type: "REAL", nullable: true),
                    CabinLengthIn = table.Column<double>(type: "REAL", nullable: true),
                    CabinWidthIn = table.Column<double>(type: "REAL", nullable: true),
                    CeilingFt = table.Column<double>(type: "REAL", nullable: true),
                    Class = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CruiseDiffVsJetCard = table.Column<double>(type: "REAL", nullable: true),
                    DeliveryYearsBasis = table.Column<string>(type: "TEXT", nullable: true),
                    DeliveryYearsSources = table.Column<string>(type: "TEXT", nullable: true),
                    FirstDeliveryYear = table.Column<int>(type: "INTEGER", nullable: true),
                    FuelCapacityLb = table.Column<double>(type: "REAL", nullable: true),
                    FuelCapacityUsGal = table.Column<double>(type: "REAL", nullable: true),
                    Icao = table.Column<string>(type: "TEXT", nullable: false),
                    InProduction = table.Column<string>(type: "TEXT", nullable: false),
                    JetCardCruiseKtas = table.Column<double>(type: "REAL", nullable: true),
                    JetCardMinRunwayFt = table.Column<double>(type: "REAL", nullable: true),
                    JetCardName = table.Column<string>(type: "TEXT", nullable: false),
                    JetCardPax = table.Column<int>(type: "INTEGER", nullable: true),
                    JetCardPriceMillionsUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                    JetCardRangeNm = table.Column<double>(type: "REAL", nullable: true),
                    JetCardRatePerHour = table.Column<decimal>(type: "TEXT", nullable: true),
                    LandingBasis = table.Column<string>(type: "TEXT", nullable: true),
                    LandingFt = table.Column<double>(type: "REAL", nullable: true),
                    LastDeliveryYear = table.Column<int>(type: "INTEGER", nullable: true),
                    MaxCruiseKtas = table.Column<double>(type: "REAL", nullable: true),
                    MaxPax = table.Column<int>(type: "INTEGER", nullable: true),
                    MinCrew = table.Column<int>(type: "INTEGER", nullable: true),
                    MinCrewSource = table.Column<string>(type: "TEXT", nullable: true),
                    MtowLb = table.Column<double>(type: "REAL", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    RangeBasis = table.Column<string>(type: "TEXT", nullable: true),
                    RangeDiffVsJetCard = table.Column<double>(type: "REAL", nullable: true),
                    RangeNm = table.Column<double>(type: "REAL", nullable: true),
                    ReferenceModel = table.Column<string>(type: "TEXT", nullable: false),
                    SourceType = table.Column<string>(type: "TEXT", nullable: false),
                    Sources = table.Column<string>(type: "TEXT", nullable: false),
                    StandUpCabin = table.Column<bool>(type: "INTEGER", nullable: true),
                    TakeoffBasis = table.Column<string>(type: "TEXT", nullable: true),
                    TakeoffFt = table.Column<double>(type: "REAL", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AircraftTypes", x => x.Id);
                });

            // Rating and Status are capped at 32 characters in the model. PassedFlightLogId and
            // AircraftId are nullable Guids with no foreign key, so a checkride can name a log or
            // aircraft that does not exist in those tables. SchoolAircraft and Attempts are
            // required, and AltitudeFt and HeadingDeg are optional integers.
            migrationBuilder.CreateTable(
                name: "Checkrides",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Rating = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    FeeUsd = table.Column<decimal>(type: "TEXT", nullable: false),
                    BookedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Attempts = table.Column<int>(type: "INTEGER", nullable: false),
                    PassedFlightLogId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LastNote = table.Column<string>(type: "TEXT", nullable: true),
                    SchoolId = table.Column<string>(type: "TEXT", nullable: true),
                    SchoolName = table.Column<string>(type: "TEXT", nullable: true),
                    AirportIcao = table.Column<string>(type: "TEXT", nullable: true),
                    AltitudeFt = table.Column<int>(type: "INTEGER", nullable: true),
                    HeadingDeg = table.Column<int>(type: "INTEGER", nullable: true),
                    SchoolAircraft = table.Column<bool>(type: "INTEGER", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Checkrides", x => x.Id);
                });

            // Each complaint names a company and a client by Guid, with no foreign keys, and
            // stores ClientName as its own text. That name therefore does not change or vanish
            // with the Clients row. CreditLeft and TripRevenue are required decimals, while
            // TripId, AnswerByUtc and CreditUntilUtc are optional. Line may hold up to 600
            // characters in the model.
            migrationBuilder.CreateTable(
                name: "ClientComplaints",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Line = table.Column<string>(type: "TEXT", maxLength: 600, nullable: false),
                    Answer = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AnswerByUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreditLeft = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreditUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TripRevenue = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientComplaints", x => x.Id);
                });

            // History lines belong to a client through the cascading foreign key below. CompanyId
            // is nullable, so a line does not have to belong to any company. Line and Data are
            // each capped at 400 characters in the model, and Kind at 32.
            migrationBuilder.CreateTable(
                name: "ClientHistories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Line = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    Data = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientHistories", x => x.Id);
                    // Deleting a Clients row deletes all of its history lines with it. Clients is
                    // created further down, which SQLite allows for a foreign key target.
                    table.ForeignKey(
                        name: "FK_ClientHistories_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // There is one row per company and client, which the unique (CompanyId, ClientId)
            // index below enforces. ClientId has no foreign key here, unlike in ClientHistories,
            // so deleting a client leaves its relation rows in place. Loyalty is a required REAL
            // and is indexed together with CompanyId. IsDormant is a required bool, and CardWords
            // and CardCollectedUtc are optional.
            migrationBuilder.CreateTable(
                name: "ClientRelations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Loyalty = table.Column<double>(type: "REAL", nullable: false),
                    TripsFlown = table.Column<int>(type: "INTEGER", nullable: false),
                    BadTripsInARow = table.Column<int>(type: "INTEGER", nullable: false),
                    IsDormant = table.Column<bool>(type: "INTEGER", nullable: false),
                    CardCollectedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CardWords = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ClientRelations", x => x.Id);
                });

            // ArchetypeId, CurrentIcao, Group, HomeIcao, Name, PreferredClass, Profile and
            // RegionId are required text, while Company and Household are optional. TripYear,
            // TripsPerYear, TripsThisYear and LifeBudgetPercent are required numbers with no
            // database default, so each insert must supply them. RetiredUtc and LifeDrawnUtc are
            // optional times.
            migrationBuilder.CreateTable(
                name: "Clients",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    ArchetypeId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Company = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    CurrentIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    Group = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    HomeIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    LastTripUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    PreferredClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Profile = table.Column<string>(type: "TEXT", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    TripYear = table.Column<int>(type: "INTEGER", nullable: false),
                    TripsPerYear = table.Column<double>(type: "REAL", nullable: false),
                    TripsThisYear = table.Column<int>(type: "INTEGER", nullable: false),
                    Household = table.Column<string>(type: "TEXT", nullable: true),
                    LifeBudgetPercent = table.Column<double>(type: "REAL", nullable: false),
                    LifeDrawnUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RetiredUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Trips.ClientId and ClientHistories.ClientId refer to this key through
                    // foreign keys. ClientRelations, ClientComplaints and RivalOffers also hold a
                    // ClientId, but without one.
                    table.PrimaryKey("PK_Clients", x => x.Id);
                });

            // Aircraft is the only table with a foreign key to this key. Every other table keeps
            // CompanyId as a plain column the database does not check. ReputationCorporate,
            // ReputationSports, ReputationMedical, ReputationVip and PilotReputation are required
            // REALs. LogoImageHash has the same 16-character limit as CompanyLogos.Hash. IsSandbox
            // and RankingsHidden are required bools stored as 0 or 1.
            migrationBuilder.CreateTable(
                name: "Companies",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 100, nullable: false),
                    HomeBaseIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    ReputationCorporate = table.Column<double>(type: "REAL", nullable: false),
                    ReputationSports = table.Column<double>(type: "REAL", nullable: false),
                    ReputationMedical = table.Column<double>(type: "REAL", nullable: false),
                    ReputationVip = table.Column<double>(type: "REAL", nullable: false),
                    PilotReputation = table.Column<double>(type: "REAL", nullable: false),
                    AirlineCode = table.Column<string>(type: "TEXT", nullable: true),
                    TelephonyCallsign = table.Column<string>(type: "TEXT", nullable: true),
                    LogoImageHash = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    LogoBlockedUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    IsSandbox = table.Column<bool>(type: "INTEGER", nullable: false),
                    PilotLocationIcao = table.Column<string>(type: "TEXT", nullable: true),
                    PilotArrivesUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    FinanceCheckedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OverdraftInterestAccrued = table.Column<decimal>(type: "TEXT", nullable: false),
                    LoanDefaultUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ActiveAircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReputationDriftedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RankingsHidden = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Companies", x => x.Id);
                });

            // Logo images are kept as BLOB bytes inside the save database itself. The unique
            // CompanyId index below allows one row per company. Because that index has no filter,
            // a row with DeletedUtc set still blocks a second row for the same company.
            migrationBuilder.CreateTable(
                name: "CompanyLogos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Bytes = table.Column<byte[]>(type: "BLOB", nullable: false),
                    UploadedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanyLogos", x => x.Id);
                });

            // CompanyId is nullable, so crew rows can exist without a company. RegionId,
            // LocationIcao and HomeIcao are always present. MonthlySalary, DayRate and HourlyRate
            // are required decimals. Ratings is one text column of up to 400 characters rather
            // than a separate table, and Service and Discipline are required integers.
            migrationBuilder.CreateTable(
                name: "Crew",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    TotalHours = table.Column<double>(type: "REAL", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Contract = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    MonthlySalary = table.Column<decimal>(type: "TEXT", nullable: false),
                    DayRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    AvailableUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HiredUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ReleasedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    NextPayUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HourlyRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    LastPaidDayUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Ratings = table.Column<string>(type: "TEXT", maxLength: 400, nullable: false),
                    Service = table.Column<int>(type: "INTEGER", nullable: false),
                    Discipline = table.Column<int>(type: "INTEGER", nullable: false),
                    LocationIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    HomeIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Crew", x => x.Id);
                });

            // An offer needs a company and an aircraft but has no foreign key to either.
            // FullPrice, DiscountPercent and Price are separate required decimals with no
            // constraint relating them, so the stored Price is whatever the insert writes, not
            // something the database works out. TripId and ClosedUtc are optional, and PostedUtc
            // and CheckedUtc are required.
            migrationBuilder.CreateTable(
                name: "EmptyLegOffers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FromIcao = table.Column<string>(type: "TEXT", nullable: false),
                    ToIcao = table.Column<string>(type: "TEXT", nullable: false),
                    DepartsUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DistanceNm = table.Column<double>(type: "REAL", nullable: false),
                    BlockHours = table.Column<double>(type: "REAL", nullable: false),
                    FullPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CheckedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    ClosedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmptyLegOffers", x => x.Id);
                });

            // Day is a DateOnly stored as year-month-day text, which sorts in date order. Players
            // and Npc are required counts. The unique (FboId, Day) index below keeps one row per
            // FBO and day, so a second count for the same FBO on the same day has to update the
            // existing row, because another insert would fail.
            migrationBuilder.CreateTable(
                name: "FboArrivalDays",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FboId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    Day = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Players = table.Column<int>(type: "INTEGER", nullable: false),
                    Npc = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FboArrivalDays", x => x.Id);
                });

            // AtRiskFromUtc and AtRiskUntilUtc are both required, so every account row carries a
            // full risk window, and ResolvedUtc is the only optional time besides DeletedUtc.
            // KeptTrips is a required count. FirmId and CompanyId are unique together, as the
            // index below enforces.
            migrationBuilder.CreateTable(
                name: "FirmAccounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    FirmId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AtRiskFromUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AtRiskUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    KeptTrips = table.Column<int>(type: "INTEGER", nullable: false),
                    Risk = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    ResolvedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_FirmAccounts", x => x.Id);
                });

            // AircraftId and CompanyId are required Guids without foreign keys, and
            // TripLegs.FlightLogId points at this table. Most sensor and touchdown figures are
            // nullable REALs, so a log can lack any of them. Counters and second totals such as
            // Bounces, InterruptionCount, OverspeedSeconds and PausedSeconds are required and
            // always hold a number. Outcome and Purpose are required text of up to 32 characters.
            migrationBuilder.CreateTable(
                name: "FlightLogs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftTypeName = table.Column<string>(type: "TEXT", nullable: true),
                    AppliedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ArrivalIcao = table.Column<string>(type: "TEXT", nullable: true),
                    BlockInUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    BlockOutUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CabinRateSeconds = table.Column<double>(type: "REAL", nullable: false),
                    ColdStart = table.Column<bool>(type: "INTEGER", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConditionWear = table.Column<double>(type: "REAL", nullable: true),
                    CopilotId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Crashed = table.Column<bool>(type: "INTEGER", nullable: false),
                    DepartureIcao = table.Column<string>(type: "TEXT", nullable: false),
                    FlapOverspeedSeconds = table.Column<double>(type: "REAL", nullable: false),
                    FlapsAtLanding = table.Column<double>(type: "REAL", nullable: true),
                    FlapsAtTakeoff = table.Column<double>(type: "REAL", nullable: true),
                    FuelBlockInGal = table.Column<double>(type: "REAL", nullable: true),
                    FuelBlockInLb = table.Column<double>(type: "REAL", nullable: true),
                    FuelBlockOutLb = table.Column<double>(type: "REAL", nullable: true),
                    FuelLandingLb = table.Column<double>(type: "REAL", nullable: true),
                    FuelTakeoffLb = table.Column<double>(type: "REAL", nullable: true),
                    GearOverspeedSeconds = table.Column<double>(type: "REAL", nullable: false),
                    InterruptedSeconds = table.Column<double>(type: "REAL", nullable: false),
                    InterruptionCount = table.Column<int>(type: "INTEGER", nullable: false),
                    IsSynthetic = table.Column<bool>(type: "INTEGER", nullable: false),
                    LandingUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MaxAltitudeFt = table.Column<double>(type: "REAL", nullable: true),
                    MaxTaxiSpeedKt = table.Column<double>(type: "REAL", nullable: true),
                    Outcome = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OverspeedSeconds = table.Column<double>(type: "REAL", nullable: false),
                    PausedSeconds = table.Column<double>(type: "REAL", nullable: false),
                    Purpose = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RecordingFile = table.Column<string>(type: "TEXT", nullable: true),
                    RideLateralRmsG = table.Column<double>(type: "REAL", nullable: true),
                    RideVerticalRmsG = table.Column<double>(type: "REAL", nullable: true),
                    SimAircraftTitle = table.Column<string>(type: "TEXT", nullable: true),
                    SteepBankSeconds = table.Column<double>(type: "REAL", nullable: false),
                    TakeoffUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TaxiOverSpeedSeconds = table.Column<double>(type: "REAL", nullable: false),
                    TouchdownG = table.Column<double>(type: "REAL", nullable: true),
                    TouchdownVerticalSpeedFpm = table.Column<double>(type: "REAL", nullable: true),
                    VoidReason = table.Column<string>(type: "TEXT", nullable: true),
                    Bounces = table.Column<int>(type: "INTEGER", nullable: false),
                    CabinSignChanges = table.Column<int>(type: "INTEGER", nullable: false),
                    CabinSignOffAtLanding = table.Column<bool>(type: "INTEGER", nullable: false),
                    CabinSignOffAtTakeoff = table.Column<bool>(type: "INTEGER", nullable: false),
                    CabinSignOffRoughSeconds = table.Column<double>(type: "REAL", nullable: false),
                    DescentCallMinutes = table.Column<double>(type: "REAL", nullable: true),
                    DrinksServedMinutes = table.Column<double>(type: "REAL", nullable: true),
                    DrinksSpilled = table.Column<bool>(type: "INTEGER", nullable: false),
                    HighGSeconds = table.Column<double>(type: "REAL", nullable: false),
                    InflightCredit = table.Column<double>(type: "REAL", nullable: false),
                    InflightCreditWords = table.Column<string>(type: "TEXT", nullable: true),
                    InflightPenalty = table.Column<double>(type: "REAL", nullable: false),
                    InflightPenaltyWords = table.Column<string>(type: "TEXT", nullable: true),
                    MaxBankDeg = table.Column<double>(type: "REAL", nullable: true),
                    MaxCabinAltitudeFt = table.Column<double>(type: "REAL", nullable: true),
                    MaxCabinClimbFpm = table.Column<double>(type: "REAL", nullable: true),
                    MaxCabinDescentFpm = table.Column<double>(type: "REAL", nullable: true),
                    MaxG = table.Column<double>(type: "REAL", nullable: true),
                    MaxPitchDownDeg = table.Column<double>(type: "REAL", nullable: true),
                    MaxPitchUpDeg = table.Column<double>(type: "REAL", nullable: true),
                    MealServedMinutes = table.Column<double>(type: "REAL", nullable: true),
                    MealSpilled = table.Column<bool>(type: "INTEGER", nullable: false),
                    MinG = table.Column<double>(type: "REAL", nullable: true),
                    PassengerAnnouncements = table.Column<int>(type: "INTEGER", nullable: false),
                    RideWarnedShare = table.Column<double>(type: "REAL", nullable: true),
                    ShareId = table.Column<string>(type: "TEXT", maxLength: 16, nullable: true),
                    SharedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SteepPitchSeconds = table.Column<double>(type: "REAL", nullable: false),
                    UnaskedCabinCredit = table.Column<double>(type: "REAL", nullable: false),
                    UnaskedCabinExtras = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // ShareId and RecordingFile get indexes below. The ShareId index is unique,
                    // but SQLite lets any number of rows leave ShareId NULL, so only logs that
                    // have been given a ShareId compete for uniqueness.
                    table.PrimaryKey("PK_FlightLogs", x => x.Id);
                });

            // StartedUtc and NextPayUtc are required, and EndedUtc is optional. AircraftId is
            // indexed below without uniqueness, so several rentals may name the same aircraft.
            // MonthlyRent is a required decimal stored as TEXT.
            migrationBuilder.CreateTable(
                name: "HangarRentals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    MonthlyRent = table.Column<decimal>(type: "TEXT", nullable: false),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    NextPayUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    EndedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_HangarRentals", x => x.Id);
                });

            // Amount is a required decimal stored as TEXT. FlightLogId and TripId are optional
            // links without foreign keys, so an entry outlives any log or trip it names. EF Core's
            // SQLite provider writes DateTime values as text that sorts in time order, so the
            // (CompanyId, OccurredUtc) index below holds each company's entries chronologically.
            migrationBuilder.CreateTable(
                name: "LedgerEntries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Category = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    FlightLogId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OccurredUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_LedgerEntries", x => x.Id);
                });

            // AircraftId is nullable, so a loan need not be tied to an aircraft. Principal,
            // Balance, Deposit, MonthlyPayment, FinalPayment and AnnualRatePercent are required
            // decimals. NextDueUtc is required on every row, including rows with ClosedUtc set.
            // MissedInARow, PaymentsMade, TermMonths and PeriodDays are required integers. No
            // index on CompanyId is created here.
            migrationBuilder.CreateTable(
                name: "Loans",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AnnualRatePercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    Balance = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClosedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ConditionAtStart = table.Column<double>(type: "REAL", nullable: true),
                    Deposit = table.Column<decimal>(type: "TEXT", nullable: false),
                    FinalPayment = table.Column<decimal>(type: "TEXT", nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    MissedInARow = table.Column<int>(type: "INTEGER", nullable: false),
                    MonthlyPayment = table.Column<decimal>(type: "TEXT", nullable: false),
                    NextDueUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PaymentsMade = table.Column<int>(type: "INTEGER", nullable: false),
                    Principal = table.Column<decimal>(type: "TEXT", nullable: false),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    TermMonths = table.Column<int>(type: "INTEGER", nullable: false),
                    PeriodDays = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Loans", x => x.Id);
                });

            // Cost, FromReserve and FromCash are separate required decimals with no constraint
            // relating them, so the database does not check that they add up. ConditionBefore and
            // ConditionAfter are required REALs. DoneUtc is required from the first insert,
            // together with StartedUtc. AtShop is a required bool.
            migrationBuilder.CreateTable(
                name: "MaintenanceWorks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    Description = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    AtShop = table.Column<bool>(type: "INTEGER", nullable: false),
                    StartedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DoneUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Cost = table.Column<decimal>(type: "TEXT", nullable: false),
                    FromReserve = table.Column<decimal>(type: "TEXT", nullable: false),
                    FromCash = table.Column<decimal>(type: "TEXT", nullable: false),
                    ConditionBefore = table.Column<double>(type: "REAL", nullable: false),
                    ConditionAfter = table.Column<double>(type: "REAL", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MaintenanceWorks", x => x.Id);
                });

            // Unlike the Guid-keyed tables, this one has no Id and no CreatedUtc, UpdatedUtc or
            // DeletedUtc. Day is an INTEGER, which FiguresAsync compares directly with its from
            // and to days. Jobs and RepeatJobs are 32-bit counts, and RevenueUsd and
            // RepeatRevenueUsd are 64-bit INTEGER columns.
            migrationBuilder.CreateTable(
                name: "MarketDayTotals",
                columns: table => new
                {
                    Day = table.Column<int>(type: "INTEGER", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Class = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    Jobs = table.Column<int>(type: "INTEGER", nullable: false),
                    RevenueUsd = table.Column<long>(type: "INTEGER", nullable: false),
                    RepeatJobs = table.Column<int>(type: "INTEGER", nullable: false),
                    RepeatRevenueUsd = table.Column<long>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The key allows one row per day, region, class, source and outcome.
                    // FiguresAsync groups without Class, so rows that differ only in Class are
                    // summed. For example, Jobs of 3 for one class and 4 for another, on the same
                    // day, region, source and outcome, come back as one row of 7 with Class set to
                    // an empty string.
                    table.PrimaryKey("PK_MarketDayTotals", x => new { x.Day, x.RegionId, x.Class, x.Source, x.Outcome });
                });

            // Id is a 64-bit INTEGER with the Sqlite:Autoincrement annotation, so the database
            // assigns it, ids only increase, and SQLite does not hand out the id of a deleted row
            // again. CreatedUtc is the only time column, and it is indexed below. Posted, Removed
            // and Taken are required counts for a RegionId.
            migrationBuilder.CreateTable(
                name: "MarketEvents",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Posted = table.Column<int>(type: "INTEGER", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    Removed = table.Column<int>(type: "INTEGER", nullable: false),
                    Taken = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MarketEvents", x => x.Id);
                });

            // RegionId here is text, not a Guid. The unique index below holds one row per region
            // id, whether or not DeletedUtc is set. FiguresAsync groups DemandPercent by RegionId
            // and keeps the first row of each group, and with this index that row is the only one.
            // ServedJobs and UnservedJobs are REAL values, not whole counts. CompaniesHeldUntilUtc
            // is optional.
            migrationBuilder.CreateTable(
                name: "MarketRegions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    AdvancedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Companies = table.Column<int>(type: "INTEGER", nullable: false),
                    CompaniesHeldUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DemandPercent = table.Column<double>(type: "REAL", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    ServedJobs = table.Column<double>(type: "REAL", nullable: false),
                    UnservedJobs = table.Column<double>(type: "REAL", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MarketRegions", x => x.Id);
                });

            // Id is an autoincrement 64-bit INTEGER, and there is no CreatedUtc, UpdatedUtc or
            // DeletedUtc, so AtUtc is the item's time. Key is required but is indexed without
            // uniqueness, so several items may share a key. Scope has no length limit, unlike Kind
            // and Tone. CompanyId, RegionId, Icao and UntilUtc are optional, so an item need not
            // be tied to any of them.
            migrationBuilder.CreateTable(
                name: "NewsItems",
                columns: table => new
                {
                    Id = table.Column<long>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    AtUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Detail = table.Column<string>(type: "TEXT", maxLength: 400, nullable: true),
                    Headline = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Icao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: true),
                    Key = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Kind = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    Scope = table.Column<string>(type: "TEXT", nullable: false),
                    Tone = table.Column<string>(type: "TEXT", maxLength: 16, nullable: false),
                    UntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Weight = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NewsItems", x => x.Id);
                });

            // Rows point to an operator through OperatorId with the cascading foreign key below.
            // RentedByCompanyId is optional and has no foreign key to Companies. Registration and
            // TypeName are required text, capped at 12 and 128 characters.
            migrationBuilder.CreateTable(
                name: "OperatorAircraft",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    LocationIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Registration = table.Column<string>(type: "TEXT", maxLength: 12, nullable: false),
                    RentedByCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TypeName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_OperatorAircraft", x => x.Id);
                    // Deleting an Operators row deletes its OperatorAircraft rows. Operators is
                    // created right after this table, which SQLite accepts for a foreign key
                    // target.
                    table.ForeignKey(
                        name: "FK_OperatorAircraft_Operators_OperatorId",
                        column: x => x.OperatorId,
                        principalTable: "Operators",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // RegionId is required, up to 64 characters, and indexed below. LoadAsync groups its
            // per-region figures by this value. OperatorAircraft is the only table with a foreign
            // key here. AircraftRentals, RivalOffers, TenderBids and Trips hold OperatorId values
            // that the database does not check against this table.
            migrationBuilder.CreateTable(
                name: "Operators",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    HomeIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Operators", x => x.Id);
                });

            // PurchasePrice, PriceAdjust, MonthlyCost and AccruedIncome are decimals stored as
            // TEXT, while AccruedVisits is a REAL. The remaining settings are plain columns:
            // required bools for OpenedNew, OfferingsSet, ConferenceRoom, Concierge, CrewLounge
            // and Customs, and required integers for Lounge, CrewCars, LineCrew, CsrHours, Upkeep
            // and LineCrewFrom. SoldUtc, LineCrewReadyUtc and ScoresChangedUtc are optional.
            // NextPayUtc and SettledThroughUtc are required.
            migrationBuilder.CreateTable(
                name: "OwnedFbos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FboId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AirportIcao = table.Column<string>(type: "TEXT", maxLength: 8, nullable: false),
                    Name = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    OpenedNew = table.Column<bool>(type: "INTEGER", nullable: false),
                    AcquiredUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PurchasePrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    PriceAdjust = table.Column<decimal>(type: "TEXT", nullable: false),
                    MonthlyCost = table.Column<decimal>(type: "TEXT", nullable: false),
                    NextPayUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SettledThroughUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    AccruedIncome = table.Column<decimal>(type: "TEXT", nullable: false),
                    AccruedVisits = table.Column<double>(type: "REAL", nullable: false),
                    SoldUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OfferingsSet = table.Column<bool>(type: "INTEGER", nullable: false),
                    Lounge = table.Column<int>(type: "INTEGER", nullable: false),
                    ConferenceRoom = table.Column<bool>(type: "INTEGER", nullable: false),
                    Concierge = table.Column<bool>(type: "INTEGER", nullable: false),
                    CrewLounge = table.Column<bool>(type: "INTEGER", nullable: false),
                    CrewCars = table.Column<int>(type: "INTEGER", nullable: false),
                    LineCrew = table.Column<int>(type: "INTEGER", nullable: false),
                    CsrHours = table.Column<int>(type: "INTEGER", nullable: false),
                    Upkeep = table.Column<int>(type: "INTEGER", nullable: false),
                    Customs = table.Column<bool>(type: "INTEGER", nullable: false),
                    LineCrewFrom = table.Column<int>(type: "INTEGER", nullable: false),
                    LineCrewReadyUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ScoresFrom = table.Column<string>(type: "TEXT", nullable: true),
                    ScoresChangedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // AirportIcao is indexed below but is not unique, so one airport can have
                    // several rows here.
                    table.PrimaryKey("PK_OwnedFbos", x => x.Id);
                });

            // The unique (CompanyId, Code) index below lets a company hold each rating code once.
            // A row with DeletedUtc set still counts against that limit, because the index has no
            // filter.
            migrationBuilder.CreateTable(
                name: "PilotRatings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    EarnedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Source = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PilotRatings", x => x.Id);
                });

            // Delta and After are required REALs, while LoyaltyDelta, LoyaltyAfter, Group and
            // TripId are optional. The only index is on OccurredUtc. There is none on CompanyId,
            // so finding one company's events means reading rows that belong to other companies as
            // well.
            migrationBuilder.CreateTable(
                name: "ReputationEvents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Group = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    OccurredUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Delta = table.Column<double>(type: "REAL", nullable: false),
                    After = table.Column<double>(type: "REAL", nullable: false),
                    Reason = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LoyaltyDelta = table.Column<double>(type: "REAL", nullable: true),
                    LoyaltyAfter = table.Column<double>(type: "REAL", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReputationEvents", x => x.Id);
                });

            // An offer names a company, a client and an operator by Guid, none with a foreign key,
            // and stores ClientName and OperatorName as text. Percent is a REAL and Rebate a
            // decimal. FirmId is optional. The three indexes below cover lookups by client and
            // creation time, by company with status and expiry, and by firm and creation time.
            migrationBuilder.CreateTable(
                name: "RivalOffers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: false),
                    ClientName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: false),
                    OperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Percent = table.Column<double>(type: "REAL", nullable: false),
                    ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    AnsweredUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Rebate = table.Column<decimal>(type: "TEXT", nullable: false),
                    FirmId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RivalOffers", x => x.Id);
                });

            // Title, Severity, RaisedUtc and the repair estimates are required. Code, Tier,
            // Category, Limit, Cause and System are optional text of up to 32 or 40 characters.
            // HoursOpen, GrowsPercentPer10Hours and PartsPercent are required REALs, and
            // FlownBeyondLimit is a required bool. AircraftId is indexed below but has no foreign
            // key. RepairPaidUsd and PaidByCompanyId stay NULL until the code sets them.
            migrationBuilder.CreateTable(
                name: "Squawks",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", maxLength: 200, nullable: false),
                    Severity = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RaisedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeferUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RepairHours = table.Column<double>(type: "REAL", nullable: false),
                    RepairDays = table.Column<double>(type: "REAL", nullable: false),
                    FlightLogId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FixedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Code = table.Column<string>(type: "TEXT", maxLength: 40, nullable: true),
                    Tier = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Category = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Limit = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    Cause = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    System = table.Column<string>(type: "TEXT", maxLength: 32, nullable: true),
                    CeilingFt = table.Column<double>(type: "REAL", nullable: true),
                    RunwayFactor = table.Column<double>(type: "REAL", nullable: true),
                    ConditionAtRaise = table.Column<double>(type: "REAL", nullable: true),
                    HoursOpen = table.Column<double>(type: "REAL", nullable: false),
                    GrowsPercentPer10Hours = table.Column<double>(type: "REAL", nullable: false),
                    PartsPercent = table.Column<double>(type: "REAL", nullable: false),
                    FlownBeyondLimit = table.Column<bool>(type: "INTEGER", nullable: false),
                    RepairPaidUsd = table.Column<decimal>(type: "TEXT", nullable: true),
                    PaidByCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Squawks", x => x.Id);
                });

            // IsPlayer is a required bool next to the optional CompanyId, OperatorId and
            // AircraftId. No constraint ties IsPlayer to which of those is set. Price is a
            // decimal, and Reputation and Score are REALs. Won is a required bool. TripId is
            // indexed below but has no foreign key to Trips, so deleting a trip leaves its bids in
            // place.
            migrationBuilder.CreateTable(
                name: "TenderBids",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                    BidderName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    IsPlayer = table.Column<bool>(type: "INTEGER", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AircraftType = table.Column<string>(type: "TEXT", maxLength: 64, nullable: false),
                    AircraftClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    Reputation = table.Column<double>(type: "REAL", nullable: false),
                    Score = table.Column<double>(type: "REAL", nullable: false),
                    Won = table.Column<bool>(type: "INTEGER", nullable: false),
                    PlacedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TenderBids", x => x.Id);
                });

            // FromIcao, ToIcao, ArrivalIcao and FlightNumber are required text. WindowStartUtc,
            // WindowEndUtc, AircraftId and FlightLogId are optional. OfpAlternateIcao, OfpRoute
            // and OfpDetailsJson are required text, so a leg row holds values for them whether or
            // not OfpGeneratedUtc is set. Sequence and IsOccupied are required.
            migrationBuilder.CreateTable(
                name: "TripLegs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TripId = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: false),
                    FromIcao = table.Column<string>(type: "TEXT", nullable: false),
                    ToIcao = table.Column<string>(type: "TEXT", nullable: false),
                    IsOccupied = table.Column<bool>(type: "INTEGER", nullable: false),
                    Stop = table.Column<int>(type: "INTEGER", nullable: true),
                    WindowStartUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WindowEndUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    FlightLogId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    FlightNumber = table.Column<string>(type: "TEXT", nullable: false),
                    BlockOutUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ArrivalIcao = table.Column<string>(type: "TEXT", nullable: false),
                    CompletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OfpGeneratedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    OfpAlternateIcao = table.Column<string>(type: "TEXT", nullable: false),
                    OfpPlannedRampFuelLb = table.Column<double>(type: "REAL", nullable: true),
                    OfpPlannedBlockMinutes = table.Column<double>(type: "REAL", nullable: true),
                    OfpRoute = table.Column<string>(type: "TEXT", nullable: false),
                    OfpDetailsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // Both foreign keys below have their own index further down,
                    // IX_TripLegs_FlightLogId and IX_TripLegs_TripId, so checks against them can
                    // use those indexes.
                    table.PrimaryKey("PK_TripLegs", x => x.Id);
                    // No delete action is given, so the builder's default applies rather than a
                    // cascade. While foreign keys are enforced, a flight log that a leg still
                    // references cannot be deleted. Legs without a log keep FlightLogId NULL, and
                    // that value is not checked.
                    table.ForeignKey(
                        name: "FK_TripLegs_FlightLogs_FlightLogId",
                        column: x => x.FlightLogId,
                        principalTable: "FlightLogs",
                        principalColumn: "Id");
                    // Deleting a Trips row deletes all its legs. Trips is created right after this
                    // table, which SQLite accepts.
                    table.ForeignKey(
                        name: "FK_TripLegs_Trips_TripId",
                        column: x => x.TripId,
                        principalTable: "Trips",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Price parts such as BaseAmount, Fees, PeakSurcharge, LongRangeSurcharge,
            // StandbyAmount and the bonus amounts are separate required decimals stored as TEXT.
            // RegionId is optional. RhythmsAsync reads only open trips that have a RegionId, are
            // not freelance, are not direct to the player and have TenderKind None. It converts
            // PostedUtc and DepartureWindowStartUtc, both required here, to each region's solar
            // time.
            migrationBuilder.CreateTable(
                name: "Trips",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    CompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ClientId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Type = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    Status = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OriginIcao = table.Column<string>(type: "TEXT", nullable: false),
                    DestinationIcao = table.Column<string>(type: "TEXT", nullable: false),
                    ClientFromIcao = table.Column<string>(type: "TEXT", nullable: true),
                    ClientToIcao = table.Column<string>(type: "TEXT", nullable: true),
                    Pax = table.Column<int>(type: "INTEGER", nullable: false),
                    DepartureWindowStartUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DepartureWindowEndUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeadlineUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    ExpiresUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    AcceptedUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    Price = table.Column<decimal>(type: "TEXT", nullable: false),
                    ItineraryJson = table.Column<string>(type: "TEXT", nullable: true),
                    StandbyDays = table.Column<int>(type: "INTEGER", nullable: false),
                    StandbyAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    PostedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    LongRangeSurcharge = table.Column<decimal>(type: "TEXT", nullable: false),
                    RegionId = table.Column<string>(type: "TEXT", maxLength: 64, nullable: true),
                    TakenByOperatorName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: true),
                    TakenUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    MinClass = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    TenderKind = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    BidClosesUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    TenderKey = table.Column<string>(type: "TEXT", nullable: true),
                    MarketPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    BookedAircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    DistanceNm = table.Column<double>(type: "REAL", nullable: false),
                    EstimatedBlockHours = table.Column<double>(type: "REAL", nullable: false),
                    HourlyRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    BaseAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Fees = table.Column<decimal>(type: "TEXT", nullable: false),
                    PeakSurcharge = table.Column<decimal>(type: "TEXT", nullable: false),
                    PeakName = table.Column<string>(type: "TEXT", nullable: true),
                    UpgradeBonusPercentPerClass = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClientPayoutPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    DemandPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    MarketPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    IsPremium = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsFreelance = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsFerry = table.Column<bool>(type: "INTEGER", nullable: false),
                    CopilotId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OperatorName = table.Column<string>(type: "TEXT", nullable: true),
                    OperatorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OperatorAircraftType = table.Column<string>(type: "TEXT", nullable: true),
                    DirectToPlayer = table.Column<bool>(type: "INTEGER", nullable: false),
                    OperatorAircraftId = table.Column<Guid>(type: "TEXT", nullable: true),
                    OperatorAircraftRegistration = table.Column<string>(type: "TEXT", nullable: true),
                    PilotSharePercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    PayoutPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClientName = table.Column<string>(type: "TEXT", nullable: false),
                    SoftRequirements = table.Column<string>(type: "TEXT", nullable: false),
                    Briefing = table.Column<string>(type: "TEXT", nullable: false),
                    WeatherLog = table.Column<string>(type: "TEXT", nullable: false),
                    OfferedToCompanyId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReturnOfTripId = table.Column<Guid>(type: "TEXT", nullable: true),
                    EventId = table.Column<string>(type: "TEXT", nullable: true),
                    EventName = table.Column<string>(type: "TEXT", nullable: true),
                    EventTier = table.Column<string>(type: "TEXT", nullable: true),
                    WeatherCause = table.Column<string>(type: "TEXT", nullable: true),
                    EmptyLegOfferId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ReputationBonusAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    ClientCompany = table.Column<string>(type: "TEXT", nullable: true),
                    ClientGroup = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    RepositionFromIcao = table.Column<string>(type: "TEXT", nullable: true),
                    RepositionNm = table.Column<double>(type: "REAL", nullable: false),
                    DestinationRunwayFt = table.Column<double>(type: "REAL", nullable: false),
                    SuggestedFuelStops = table.Column<string>(type: "TEXT", nullable: true),
                    UpgradeBonusAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    DivertedAtIcao = table.Column<string>(type: "TEXT", nullable: true),
                    ContinuedAfterDiversion = table.Column<bool>(type: "INTEGER", nullable: false),
                    WeatherDelayUntilUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    WeatherDiversionWaived = table.Column<bool>(type: "INTEGER", nullable: false),
                    FirstBlockOutUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    DepartedLate = table.Column<bool>(type: "INTEGER", nullable: false),
                    ArrivedLate = table.Column<bool>(type: "INTEGER", nullable: false),
                    Outcome = table.Column<string>(type: "TEXT", maxLength: 32, nullable: false),
                    OutcomeNote = table.Column<string>(type: "TEXT", nullable: true),
                    Revenue = table.Column<decimal>(type: "TEXT", nullable: false),
                    PenaltyAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    SettledUtc = table.Column<DateTime>(type: "TEXT", nullable: true),
                    RepositionCoverAmount = table.Column<decimal>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    // CompanyId, OperatorId, OfferedToCompanyId, ReturnOfTripId and
                    // EmptyLegOfferId are optional Guids with no foreign keys. ClientId is the
                    // only column the database checks, through the key below.
                    table.PrimaryKey("PK_Trips", x => x.Id);
                    // ClientId is nullable and has no delete action, so the builder's default
                    // applies. While foreign keys are enforced, a client that a trip references
                    // cannot be deleted, unlike the ClientHistories link, which cascades.
                    table.ForeignKey(
                        name: "FK_Trips_Clients_ClientId",
                        column: x => x.ClientId,
                        principalTable: "Clients",
                        principalColumn: "Id");
                });

            // The unique TypeName index below allows one row per type name. Pressure and
            // AskingShiftPoints are required REALs, and DriftedUtc is required.
            migrationBuilder.CreateTable(
                name: "TypeMarkets",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    TypeName = table.Column<string>(type: "TEXT", maxLength: 128, nullable: false),
                    Pressure = table.Column<double>(type: "REAL", nullable: false),
                    AskingShiftPoints = table.Column<double>(type: "REAL", nullable: false),
                    DriftedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    CreatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedUtc = table.Column<DateTime>(type: "TEXT", nullable: false),
                    DeletedUtc = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TypeMarkets", x => x.Id);
                });

            // Indexes the referencing column of the Restrict key. When an AircraftTypes row is
            // deleted, SQLite can then find referencing aircraft without scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_Aircraft_AircraftTypeId",
                table: "Aircraft",
                column: "AircraftTypeId");

            // Serves the cascade from Companies and lookups of one company's aircraft.
            migrationBuilder.CreateIndex(
                name: "IX_Aircraft_CompanyId",
                table: "Aircraft",
                column: "CompanyId");

            // The index is unique only among rows with both DeletedUtc and RentedFromAircraftId
            // NULL. A registration may therefore repeat on deleted rows and on rows that have
            // RentedFromAircraftId set. A second live row with the same registration and no
            // RentedFromAircraftId fails to insert.
            migrationBuilder.CreateIndex(
                name: "IX_Aircraft_Registration",
                table: "Aircraft",
                column: "Registration",
                unique: true,
                filter: "\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NULL");

            // Among rows with DeletedUtc NULL, each non-null RentedFromAircraftId appears at most
            // once. Rows where it is NULL fall outside the filter, and so do deleted rows, so a
            // deleted row does not block a new one with the same value.
            migrationBuilder.CreateIndex(
                name: "IX_Aircraft_RentedFromAircraftId",
                table: "Aircraft",
                column: "RentedFromAircraftId",
                unique: true,
                filter: "\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NOT NULL");

            // Not unique, so many listings may share a type name.
            migrationBuilder.CreateIndex(
                name: "IX_AircraftListings_TypeName",
                table: "AircraftListings",
                column: "TypeName");

            // AircraftId and OwnerAircraftId are indexed separately, so rentals can be found by
            // either one. Neither index is unique, so one aircraft may appear in several rentals.
            migrationBuilder.CreateIndex(
                name: "IX_AircraftRentals_AircraftId",
                table: "AircraftRentals",
                column: "AircraftId");

            migrationBuilder.CreateIndex(
                name: "IX_AircraftRentals_OwnerAircraftId",
                table: "AircraftRentals",
                column: "OwnerAircraftId");

            // Not unique, so several types can share an ICAO code and a lookup by code may return
            // more than one row.
            migrationBuilder.CreateIndex(
                name: "IX_AircraftTypes_Icao",
                table: "AircraftTypes",
                column: "Icao");

            // Unique over all rows, including those with DeletedUtc set, so a deleted type still
            // holds its jet card name.
            migrationBuilder.CreateIndex(
                name: "IX_AircraftTypes_JetCardName",
                table: "AircraftTypes",
                column: "JetCardName",
                unique: true);

            // CompanyId leads, so this also serves lookups by company alone, but not by client
            // alone.
            migrationBuilder.CreateIndex(
                name: "IX_ClientComplaints_CompanyId_ClientId",
                table: "ClientComplaints",
                columns: new[] { "CompanyId", "ClientId" });

            // Gives one client's history in time order. With ClientId leading, it also serves the
            // cascade from Clients.
            migrationBuilder.CreateIndex(
                name: "IX_ClientHistories_ClientId_AtUtc",
                table: "ClientHistories",
                columns: new[] { "ClientId", "AtUtc" });

            // The index has no filter, so rows with a NULL CompanyId are included too.
            migrationBuilder.CreateIndex(
                name: "IX_ClientHistories_CompanyId_ClientId_Kind",
                table: "ClientHistories",
                columns: new[] { "CompanyId", "ClientId", "Kind" });

            // Covers lookups by client alone, which the (CompanyId, ClientId) index below cannot
            // serve because CompanyId comes first there.
            migrationBuilder.CreateIndex(
                name: "IX_ClientRelations_ClientId",
                table: "ClientRelations",
                column: "ClientId");

            // A second relation for the same company and client fails to insert, even when the
            // first has DeletedUtc set.
            migrationBuilder.CreateIndex(
                name: "IX_ClientRelations_CompanyId_ClientId",
                table: "ClientRelations",
                columns: new[] { "CompanyId", "ClientId" },
                unique: true);

            // Keeps one company's relations ordered by Loyalty, so the highest or lowest loyalty
            // for a company can be read from the index.
            migrationBuilder.CreateIndex(
                name: "IX_ClientRelations_CompanyId_Loyalty",
                table: "ClientRelations",
                columns: new[] { "CompanyId", "Loyalty" });

            // Not unique: each region can hold many clients.
            migrationBuilder.CreateIndex(
                name: "IX_Clients_RegionId",
                table: "Clients",
                column: "RegionId");

            // Replacing a company's logo has to update or remove its existing row, because
            // inserting a second one fails.
            migrationBuilder.CreateIndex(
                name: "IX_CompanyLogos_CompanyId",
                table: "CompanyLogos",
                column: "CompanyId",
                unique: true);

            // Status leads, so this serves a status alone or a status with a region, but not a
            // region alone.
            migrationBuilder.CreateIndex(
                name: "IX_Crew_Status_RegionId",
                table: "Crew",
                columns: new[] { "Status", "RegionId" });

            // Serves day ranges across all FBOs, which the (FboId, Day) index cannot do because
            // FboId comes first there.
            migrationBuilder.CreateIndex(
                name: "IX_FboArrivalDays_Day",
                table: "FboArrivalDays",
                column: "Day");

            // One row per FBO and day, deleted rows included.
            migrationBuilder.CreateIndex(
                name: "IX_FboArrivalDays_FboId_Day",
                table: "FboArrivalDays",
                columns: new[] { "FboId", "Day" },
                unique: true);

            // One account per firm and company, deleted rows included.
            migrationBuilder.CreateIndex(
                name: "IX_FirmAccounts_FirmId_CompanyId",
                table: "FirmAccounts",
                columns: new[] { "FirmId", "CompanyId" },
                unique: true);

            // Fits finding accounts with one Risk value whose AtRiskUntilUtc falls before or after
            // a given time.
            migrationBuilder.CreateIndex(
                name: "IX_FirmAccounts_Risk_AtRiskUntilUtc",
                table: "FirmAccounts",
                columns: new[] { "Risk", "AtRiskUntilUtc" });

            // Not unique, so several logs can name the same recording file.
            migrationBuilder.CreateIndex(
                name: "IX_FlightLogs_RecordingFile",
                table: "FlightLogs",
                column: "RecordingFile");

            // A second log with a ShareId already in use fails to insert.
            migrationBuilder.CreateIndex(
                name: "IX_FlightLogs_ShareId",
                table: "FlightLogs",
                column: "ShareId",
                unique: true);

            // Lets the rentals of one aircraft be found without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_HangarRentals_AircraftId",
                table: "HangarRentals",
                column: "AircraftId");

            // A time range for one company is a contiguous stretch of this index.
            migrationBuilder.CreateIndex(
                name: "IX_LedgerEntries_CompanyId_OccurredUtc",
                table: "LedgerEntries",
                columns: new[] { "CompanyId", "OccurredUtc" });

            // Not unique: one aircraft can have many maintenance rows.
            migrationBuilder.CreateIndex(
                name: "IX_MaintenanceWorks_AircraftId",
                table: "MaintenanceWorks",
                column: "AircraftId");

            // Besides the key, this is the table's only index. It orders events by time, and there
            // is none on RegionId.
            migrationBuilder.CreateIndex(
                name: "IX_MarketEvents_CreatedUtc",
                table: "MarketEvents",
                column: "CreatedUtc");

            // With this index, each region id has exactly one row, whatever its DeletedUtc.
            migrationBuilder.CreateIndex(
                name: "IX_MarketRegions_RegionId",
                table: "MarketRegions",
                column: "RegionId",
                unique: true);

            // Orders news by AtUtc for time-range reads across all scopes.
            migrationBuilder.CreateIndex(
                name: "IX_NewsItems_AtUtc",
                table: "NewsItems",
                column: "AtUtc");

            // CompanyId is nullable, and rows with NULL are indexed as well.
            migrationBuilder.CreateIndex(
                name: "IX_NewsItems_CompanyId",
                table: "NewsItems",
                column: "CompanyId");

            // Not unique, so several items can share a key.
            migrationBuilder.CreateIndex(
                name: "IX_NewsItems_Key",
                table: "NewsItems",
                column: "Key");

            // Scope leads, so this serves a scope alone or a scope with a region.
            migrationBuilder.CreateIndex(
                name: "IX_NewsItems_Scope_RegionId",
                table: "NewsItems",
                columns: new[] { "Scope", "RegionId" });

            // Serves the cascade from Operators and lookups of one operator's aircraft.
            migrationBuilder.CreateIndex(
                name: "IX_OperatorAircraft_OperatorId",
                table: "OperatorAircraft",
                column: "OperatorId");

            // Operators are looked up and grouped by this text region id.
            migrationBuilder.CreateIndex(
                name: "IX_Operators_RegionId",
                table: "Operators",
                column: "RegionId");

            // Not unique, as noted for the table.
            migrationBuilder.CreateIndex(
                name: "IX_OwnedFbos_AirportIcao",
                table: "OwnedFbos",
                column: "AirportIcao");

            // Each company can hold each code at most once.
            migrationBuilder.CreateIndex(
                name: "IX_PilotRatings_CompanyId_Code",
                table: "PilotRatings",
                columns: new[] { "CompanyId", "Code" },
                unique: true);

            // Time-ordered across all companies. There is no company column in this index.
            migrationBuilder.CreateIndex(
                name: "IX_ReputationEvents_OccurredUtc",
                table: "ReputationEvents",
                column: "OccurredUtc");

            // One client's offers in creation order.
            migrationBuilder.CreateIndex(
                name: "IX_RivalOffers_ClientId_CreatedUtc",
                table: "RivalOffers",
                columns: new[] { "ClientId", "CreatedUtc" });

            // Fits lookups that fix a company and a status and then range over ExpiresUtc.
            migrationBuilder.CreateIndex(
                name: "IX_RivalOffers_CompanyId_Status_ExpiresUtc",
                table: "RivalOffers",
                columns: new[] { "CompanyId", "Status", "ExpiresUtc" });

            // FirmId is nullable, and offers without a firm are indexed under NULL.
            migrationBuilder.CreateIndex(
                name: "IX_RivalOffers_FirmId_CreatedUtc",
                table: "RivalOffers",
                columns: new[] { "FirmId", "CreatedUtc" });

            // Not unique: an aircraft can have many squawks.
            migrationBuilder.CreateIndex(
                name: "IX_Squawks_AircraftId",
                table: "Squawks",
                column: "AircraftId");

            // Finds a trip's bids, though TripId has no foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_TenderBids_TripId",
                table: "TenderBids",
                column: "TripId");

            // Serves checks of the FlightLogs foreign key when a log is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_TripLegs_FlightLogId",
                table: "TripLegs",
                column: "FlightLogId");

            // Serves the cascade from Trips and the reading of one trip's legs.
            migrationBuilder.CreateIndex(
                name: "IX_TripLegs_TripId",
                table: "TripLegs",
                column: "TripId");

            // Lets the check on deleting a client find referencing trips without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_Trips_ClientId",
                table: "Trips",
                column: "ClientId");

            // RhythmsAsync filters trips by Status, and that filter can use this index.
            migrationBuilder.CreateIndex(
                name: "IX_Trips_Status",
                table: "Trips",
                column: "Status");

            // One row per type name, deleted rows included.
            migrationBuilder.CreateIndex(
                name: "IX_TypeMarkets_TypeName",
                table: "TypeMarkets",
                column: "TypeName",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping Aircraft also removes its two foreign keys and four indexes, because SQLite
            // drops a table's indexes with the table. This happens before AircraftTypes and
            // Companies, the tables those keys point to, are dropped. All rows are lost.
            migrationBuilder.DropTable(
                name: "Aircraft");

            migrationBuilder.DropTable(
                name: "AircraftListings");

            migrationBuilder.DropTable(
                name: "AircraftRentals");

            // Dropped after Aircraft, the table whose Restrict key points here.
            migrationBuilder.DropTable(
                name: "AircraftTypes");

            migrationBuilder.DropTable(
                name: "Checkrides");

            migrationBuilder.DropTable(
                name: "ClientComplaints");

            // Dropped before Clients, the table its cascading key points to.
            migrationBuilder.DropTable(
                name: "ClientHistories");

            migrationBuilder.DropTable(
                name: "ClientRelations");

            migrationBuilder.DropTable(
                name: "Clients");

            // Dropped after Aircraft, whose cascading key points here.
            migrationBuilder.DropTable(
                name: "Companies");

            migrationBuilder.DropTable(
                name: "CompanyLogos");

            migrationBuilder.DropTable(
                name: "Crew");

            migrationBuilder.DropTable(
                name: "EmptyLegOffers");

            migrationBuilder.DropTable(
                name: "FboArrivalDays");

            migrationBuilder.DropTable(
                name: "FirmAccounts");

            migrationBuilder.DropTable(
                name: "FlightLogs");

            migrationBuilder.DropTable(
                name: "HangarRentals");

            migrationBuilder.DropTable(
                name: "LedgerEntries");

            migrationBuilder.DropTable(
                name: "Loans");

            migrationBuilder.DropTable(
                name: "MaintenanceWorks");

            // The market day rollups that FiguresAsync reads are lost with this table.
            migrationBuilder.DropTable(
                name: "MarketDayTotals");

            migrationBuilder.DropTable(
                name: "MarketEvents");

            migrationBuilder.DropTable(
                name: "MarketRegions");

            migrationBuilder.DropTable(
                name: "NewsItems");

            // Dropped before Operators, the table its cascading key points to.
            migrationBuilder.DropTable(
                name: "OperatorAircraft");

            migrationBuilder.DropTable(
                name: "Operators");

            migrationBuilder.DropTable(
                name: "OwnedFbos");

            migrationBuilder.DropTable(
                name: "PilotRatings");

            migrationBuilder.DropTable(
                name: "ReputationEvents");

            migrationBuilder.DropTable(
                name: "RivalOffers");

            migrationBuilder.DropTable(
                name: "Squawks");

            migrationBuilder.DropTable(
                name: "TenderBids");

            // Dropped before Trips and FlightLogs' absence matters no more, since this table's
            // keys go with it.
            migrationBuilder.DropTable(
                name: "TripLegs");

            migrationBuilder.DropTable(
                name: "Trips");

            // With this last drop, every table Up created is gone, together with each of its
            // indexes.
            migrationBuilder.DropTable(
                name: "TypeMarkets");
        }
    }
}
