#pragma warning disable CS0219, CS0612, CS0618, CS1591, MA0051, MA0048, S1128
namespace BelveRo.Data.Migrations.Save
{
    using Microsoft.EntityFrameworkCore;

    public partial class FlightSessions : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.13");

            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftTypeId")
                    .HasColumnType("TEXT");

                b.Property<double>("AirframeHours")
                    .HasColumnType("REAL");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<double>("ConditionPercent")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Cycles")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeliveryDueUtc")
                    .HasColumnType("TEXT");

                b.Property<double?>("FuelOnBoardGal")
                    .HasColumnType("REAL");

                b.Property<string>("FuelOrderAirportIcao")
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<string>("FuelOrderFboId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<double>("FuelOrderGal")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("InFlightSinceUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("InMaintenanceUntilUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("LastEngineHours")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("LastEngineUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("LastMajorHours")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("LastMajorUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("LastMinorHours")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("LastMinorUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("LocationIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<decimal>("MaintenanceReserve")
                    .HasColumnType("TEXT");

                b.Property<string>("Registration")
                    .IsRequired()
                    .HasMaxLength(12)
                    .HasColumnType("TEXT");

                b.Property<string>("Tenure")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("WearCheckedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("YearBuilt")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("AircraftTypeId");

                b.HasIndex("CompanyId");

                b.HasIndex("Registration")
                    .IsUnique()
                    .HasFilter("\"DeletedUtc\" IS NULL");

                b.ToTable("Aircraft", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftListing", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<double>("AirframeHours")
                    .HasColumnType("REAL");

                b.Property<decimal>("AskingPrice")
                    .HasColumnType("TEXT");

                b.Property<double>("ConditionPercent")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Cycles")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("ExpiresUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("ListedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("LocationIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<string>("Registration")
                    .IsRequired()
                    .HasMaxLength(12)
                    .HasColumnType("TEXT");

                b.Property<string>("Seller")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("TypeName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("YearBuilt")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("TypeName");

                b.ToTable("AircraftListings", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftRental", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DailyRate")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Deposit")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("EndedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("HomeIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<decimal>("HourlyRate")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("OperatorAircraftId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("OperatorId")
                    .HasColumnType("TEXT");

                b.Property<string>("OperatorName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("PaidThroughUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("StartedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AircraftId");

                b.ToTable("AircraftRentals", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftType", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<double?>("CabinHeightIn")
                    .HasColumnType("REAL");

                b.Property<double?>("CabinLengthIn")
                    .HasColumnType("REAL");

                b.Property<double?>("CabinWidthIn")
                    .HasColumnType("REAL");

                b.Property<double?>("CeilingFt")
                    .HasColumnType("REAL");

                b.Property<string>("Class")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<double?>("CruiseDiffVsJetCard")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("DeliveryYearsBasis")
                    .HasColumnType("TEXT");

                b.Property<string>("DeliveryYearsSources")
                    .HasColumnType("TEXT");

                b.Property<int?>("FirstDeliveryYear")
                    .HasColumnType("INTEGER");

                b.Property<double?>("FuelCapacityLb")
                    .HasColumnType("REAL");

                b.Property<double?>("FuelCapacityUsGal")
                    .HasColumnType("REAL");

                b.Property<string>("Icao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("InProduction")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<double?>("JetCardCruiseKtas")
                    .HasColumnType("REAL");

                b.Property<double?>("JetCardMinRunwayFt")
                    .HasColumnType("REAL");

                b.Property<string>("JetCardName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<int?>("JetCardPax")
                    .HasColumnType("INTEGER");

                b.Property<decimal?>("JetCardPriceMillionsUsd")
                    .HasColumnType("TEXT");

                b.Property<double?>("JetCardRangeNm")
                    .HasColumnType("REAL");

                b.Property<decimal?>("JetCardRatePerHour")
                    .HasColumnType("TEXT");

                b.Property<string>("LandingBasis")
                    .HasColumnType("TEXT");

                b.Property<double?>("LandingFt")
                    .HasColumnType("REAL");

                b.Property<int?>("LastDeliveryYear")
                    .HasColumnType("INTEGER");

                b.Property<double?>("MaxCruiseKtas")
                    .HasColumnType("REAL");

                b.Property<int?>("MaxPax")
                    .HasColumnType("INTEGER");

                b.Property<int?>("MinCrew")
                    .HasColumnType("INTEGER");

                b.Property<string>("MinCrewSource")
                    .HasColumnType("TEXT");

                b.Property<double?>("MtowLb")
                    .HasColumnType("REAL");

                b.Property<string>("Notes")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RangeBasis")
                    .HasColumnType("TEXT");

                b.Property<double?>("RangeDiffVsJetCard")
                    .HasColumnType("REAL");

                b.Property<double?>("RangeNm")
                    .HasColumnType("REAL");

                b.Property<string>("ReferenceModel")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("SourceType")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Sources")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool?>("StandUpCabin")
                    .HasColumnType("INTEGER");

                b.Property<string>("TakeoffBasis")
                    .HasColumnType("TEXT");

                b.Property<double?>("TakeoffFt")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Icao");

                b.HasIndex("JetCardName")
                    .IsUnique();

                b.ToTable("AircraftTypes", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Checkride", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("AirportIcao")
                    .HasColumnType("TEXT");

                b.Property<int?>("AltitudeFt")
                    .HasColumnType("INTEGER");

                b.Property<int>("Attempts")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("BookedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("FeeUsd")
                    .HasColumnType("TEXT");

                b.Property<int?>("HeadingDeg")
                    .HasColumnType("INTEGER");

                b.Property<string>("LastNote")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("PassedFlightLogId")
                    .HasColumnType("TEXT");

                b.Property<string>("Rating")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<bool>("SchoolAircraft")
                    .HasColumnType("INTEGER");

                b.Property<string>("SchoolId")
                    .HasColumnType("TEXT");

                b.Property<string>("SchoolName")
                    .HasColumnType("TEXT");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Checkrides", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Client", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("ArchetypeId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("Company")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("CurrentIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Group")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("HomeIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("LastTripUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("PreferredClass")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("Profile")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("RegionId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<int>("TripYear")
                    .HasColumnType("INTEGER");

                b.Property<double>("TripsPerYear")
                    .HasColumnType("REAL");

                b.Property<int>("TripsThisYear")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RegionId");

                b.ToTable("Clients", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientRelation", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<int>("BadTripsInARow")
                    .HasColumnType("INTEGER");

                b.Property<System.Guid>("ClientId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsDormant")
                    .HasColumnType("INTEGER");

                b.Property<double>("Loyalty")
                    .HasColumnType("REAL");

                b.Property<int>("TripsFlown")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ClientId");

                b.HasIndex("CompanyId", "ClientId")
                    .IsUnique();

                b.HasIndex("CompanyId", "Loyalty");

                b.ToTable("ClientRelations", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Company", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ActiveAircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("AirlineCode")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("FinanceCheckedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("HomeBaseIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<bool>("IsSandbox")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("LoanDefaultUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(100)
                    .HasColumnType("TEXT");

                b.Property<decimal>("OverdraftInterestAccrued")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("PilotArrivesUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("PilotLocationIcao")
                    .HasColumnType("TEXT");

                b.Property<double>("PilotReputation")
                    .HasColumnType("REAL");

                b.Property<double>("ReputationCorporate")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("ReputationDriftedUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("ReputationMedical")
                    .HasColumnType("REAL");

                b.Property<double>("ReputationSports")
                    .HasColumnType("REAL");

                b.Property<double>("ReputationVip")
                    .HasColumnType("REAL");

                b.Property<string>("TelephonyCallsign")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Companies", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.CrewMember", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("AvailableUntilUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<string>("Contract")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DayRate")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Discipline")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("HiredUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("HomeIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<decimal>("HourlyRate")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("LastPaidDayUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("LocationIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<decimal>("MonthlySalary")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("NextPayUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Ratings")
                    .IsRequired()
                    .HasMaxLength(400)
                    .HasColumnType("TEXT");

                b.Property<string>("RegionId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("ReleasedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Service")
                    .HasColumnType("INTEGER");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<double>("TotalHours")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("Status", "RegionId");

                b.ToTable("Crew", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.EmptyLegOffer", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<double>("BlockHours")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("CheckedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("ClosedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("DepartsUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("DiscountPercent")
                    .HasColumnType("TEXT");

                b.Property<double>("DistanceNm")
                    .HasColumnType("REAL");

                b.Property<string>("FromIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<decimal>("FullPrice")
                    .HasColumnType("TEXT");

                b.Property<string>("Note")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("PostedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("ToIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("TripId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("EmptyLegOffers", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightLog", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("AircraftTypeName")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("AppliedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("ArrivalIcao")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("BlockInUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("BlockOutUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("CabinRateSeconds")
                    .HasColumnType("REAL");

                b.Property<bool?>("ColdStart")
                    .HasColumnType("INTEGER");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<double?>("ConditionWear")
                    .HasColumnType("REAL");

                b.Property<System.Guid?>("CopilotId")
                    .HasColumnType("TEXT");

                b.Property<bool>("Crashed")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("DepartureIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<double>("FlapOverspeedSeconds")
                    .HasColumnType("REAL");

                b.Property<double?>("FlapsAtLanding")
                    .HasColumnType("REAL");

                b.Property<double?>("FlapsAtTakeoff")
                    .HasColumnType("REAL");

                b.Property<double?>("FuelBlockInGal")
                    .HasColumnType("REAL");

                b.Property<double?>("FuelBlockInLb")
                    .HasColumnType("REAL");

                b.Property<double?>("FuelBlockOutLb")
                    .HasColumnType("REAL");

                b.Property<double?>("FuelLandingLb")
                    .HasColumnType("REAL");

                b.Property<double?>("FuelTakeoffLb")
                    .HasColumnType("REAL");

                b.Property<double>("GearOverspeedSeconds")
                    .HasColumnType("REAL");

                b.Property<double>("InterruptedSeconds")
                    .HasColumnType("REAL");

                b.Property<int>("InterruptionCount")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsSynthetic")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("LandingUtc")
                    .HasColumnType("TEXT");

                b.Property<double?>("MaxAltitudeFt")
                    .HasColumnType("REAL");

                b.Property<double?>("MaxTaxiSpeedKt")
                    .HasColumnType("REAL");

                b.Property<string>("Outcome")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<double>("OverspeedSeconds")
                    .HasColumnType("REAL");

                b.Property<double>("PausedSeconds")
                    .HasColumnType("REAL");

                b.Property<string>("Purpose")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("RecordingFile")
                    .HasColumnType("TEXT");

                b.Property<double?>("RideLateralRmsG")
                    .HasColumnType("REAL");

                b.Property<double?>("RideVerticalRmsG")
                    .HasColumnType("REAL");

                b.Property<string>("SimAircraftTitle")
                    .HasColumnType("TEXT");

                b.Property<double>("SteepBankSeconds")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("TakeoffUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("TaxiOverSpeedSeconds")
                    .HasColumnType("REAL");

                b.Property<double?>("TouchdownG")
                    .HasColumnType("REAL");

                b.Property<double?>("TouchdownVerticalSpeedFpm")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("VoidReason")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RecordingFile");

                b.ToTable("FlightLogs", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightRecordingData", b =>
            {
                b.Property<System.Guid>("SessionId")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<byte[]>("Data")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.Property<System.DateTime>("UploadedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("SessionId");

                b.ToTable("FlightRecordings", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightSession", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<double?>("AltitudeFt")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("BlockOutUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("ClientFlightId")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("FinishedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("FlightLogId")
                    .HasColumnType("TEXT");

                b.Property<double?>("GroundSpeedKt")
                    .HasColumnType("REAL");

                b.Property<double?>("HeadingDeg")
                    .HasColumnType("REAL");

                b.Property<System.DateTime?>("LastPointUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("LastReportUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("LastSampleUtc")
                    .HasColumnType("TEXT");

                b.Property<long>("LastSequence")
                    .HasColumnType("INTEGER");

                b.Property<double?>("Latitude")
                    .HasColumnType("REAL");

                b.Property<System.Guid?>("LegId")
                    .HasColumnType("TEXT");

                b.Property<string>("LegResult")
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<double?>("LiveShare")
                    .HasColumnType("REAL");

                b.Property<double?>("Longitude")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("OpenedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Phase")
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<int>("PositionCount")
                    .HasColumnType("INTEGER");

                b.Property<string>("Problems")
                    .HasColumnType("TEXT");

                b.Property<string>("Purpose")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("RecordingUploadedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("RecordingWanted")
                    .HasColumnType("INTEGER");

                b.Property<string>("ResultNote")
                    .HasColumnType("TEXT");

                b.Property<string>("ReviewNote")
                    .HasColumnType("TEXT");

                b.Property<string>("ReviewedBy")
                    .HasMaxLength(256)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("ReviewedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("SettlementNote")
                    .HasColumnType("TEXT");

                b.Property<string>("SettlementOutcome")
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<decimal?>("SettlementPenalty")
                    .HasColumnType("TEXT");

                b.Property<decimal?>("SettlementRevenue")
                    .HasColumnType("TEXT");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<bool>("Suspended")
                    .HasColumnType("INTEGER");

                b.Property<string>("TrackJson")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("TripId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("CompanyId", "ClientFlightId");

                b.HasIndex("Status", "FinishedUtc");

                b.ToTable("FlightSessions", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightTraceData", b =>
            {
                b.Property<System.Guid>("SessionId")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<byte[]>("Data")
                    .IsRequired()
                    .HasColumnType("BLOB");

                b.Property<int>("SampleCount")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("UploadedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("SessionId");

                b.ToTable("FlightTraces", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightTrackPoint", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<double>("AltitudeFt")
                    .HasColumnType("REAL");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<double>("GroundSpeedKt")
                    .HasColumnType("REAL");

                b.Property<double>("HeadingDeg")
                    .HasColumnType("REAL");

                b.Property<double>("Latitude")
                    .HasColumnType("REAL");

                b.Property<double>("Longitude")
                    .HasColumnType("REAL");

                b.Property<bool>("OnGround")
                    .HasColumnType("INTEGER");

                b.Property<string>("Phase")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("ReceivedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("SessionId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("WallUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("SessionId", "WallUtc");

                b.ToTable("FlightTrackPoints", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.HangarRental", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("AirportIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("EndedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("MonthlyRent")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("NextPayUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("StartedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AircraftId");

                b.ToTable("HangarRentals", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.LedgerEntry", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<decimal>("Amount")
                    .HasColumnType("TEXT");

                b.Property<string>("Category")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("FlightLogId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("OccurredUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("TripId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("CompanyId", "OccurredUtc");

                b.ToTable("LedgerEntries", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Loan", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<decimal>("AnnualRatePercent")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Balance")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("ClosedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<double?>("ConditionAtStart")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Deposit")
                    .HasColumnType("TEXT");

                b.Property<decimal>("FinalPayment")
                    .HasColumnType("TEXT");

                b.Property<string>("Kind")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<int>("MissedInARow")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("MonthlyPayment")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("NextDueUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("PaymentsMade")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("Principal")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("StartedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<int>("TermMonths")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.ToTable("Loans", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.MaintenanceWork", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("AirportIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<bool>("AtShop")
                    .HasColumnType("INTEGER");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<double>("ConditionAfter")
                    .HasColumnType("REAL");

                b.Property<double>("ConditionBefore")
                    .HasColumnType("REAL");

                b.Property<decimal>("Cost")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("DoneUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("FromCash")
                    .HasColumnType("TEXT");

                b.Property<decimal>("FromReserve")
                    .HasColumnType("TEXT");

                b.Property<string>("Registration")
                    .IsRequired()
                    .HasMaxLength(12)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("StartedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AircraftId");

                b.ToTable("MaintenanceWorks", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketEvent", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Posted")
                    .HasColumnType("INTEGER");

                b.Property<string>("RegionId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<int>("Removed")
                    .HasColumnType("INTEGER");

                b.Property<int>("Taken")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("CreatedUtc");

                b.ToTable("MarketEvents", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketRegion", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("AdvancedUtc")
                    .HasColumnType("TEXT");

                b.Property<int>("Companies")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime?>("CompaniesHeldUntilUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("DemandPercent")
                    .HasColumnType("REAL");

                b.Property<string>("RegionId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<double>("ServedJobs")
                    .HasColumnType("REAL");

                b.Property<double>("UnservedJobs")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RegionId")
                    .IsUnique();

                b.ToTable("MarketRegions", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Operator", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("HomeIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<string>("RegionId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("RegionId");

                b.ToTable("Operators", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("LocationIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("OperatorId")
                    .HasColumnType("TEXT");

                b.Property<string>("Registration")
                    .IsRequired()
                    .HasMaxLength(12)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("RentedByCompanyId")
                    .HasColumnType("TEXT");

                b.Property<string>("TypeName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("OperatorId");

                b.ToTable("OperatorAircraft", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.OwnedFbo", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<decimal>("AccruedIncome")
                    .HasColumnType("TEXT");

                b.Property<double>("AccruedVisits")
                    .HasColumnType("REAL");

                b.Property<System.DateTime>("AcquiredUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("AirportIcao")
                    .IsRequired()
                    .HasMaxLength(8)
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("FboId")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<decimal>("MonthlyCost")
                    .HasColumnType("TEXT");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("NextPayUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("OpenedNew")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("PriceAdjust")
                    .HasColumnType("TEXT");

                b.Property<decimal>("PurchasePrice")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("SettledThroughUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("SoldUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AirportIcao");

                b.ToTable("OwnedFbos", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.PilotRating", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("Code")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("EarnedUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Source")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("CompanyId", "Code")
                    .IsUnique();

                b.ToTable("PilotRatings", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.ReputationEvent", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<double>("After")
                    .HasColumnType("REAL");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("Delta")
                    .HasColumnType("REAL");

                b.Property<string>("Group")
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("OccurredUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("Reason")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("TripId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("OccurredUtc");

                b.ToTable("ReputationEvents", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Squawk", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeferUntilUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("FixedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("FlightLogId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("RaisedUtc")
                    .HasColumnType("TEXT");

                b.Property<double>("RepairDays")
                    .HasColumnType("REAL");

                b.Property<double>("RepairHours")
                    .HasColumnType("REAL");

                b.Property<string>("Severity")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("Title")
                    .IsRequired()
                    .HasMaxLength(200)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("AircraftId");

                b.ToTable("Squawks", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.TenderBid", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<string>("AircraftClass")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("AircraftType")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<string>("BidderName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsPlayer")
                    .HasColumnType("INTEGER");

                b.Property<System.Guid?>("OperatorId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("PlacedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                b.Property<double>("Reputation")
                    .HasColumnType("REAL");

                b.Property<double>("Score")
                    .HasColumnType("REAL");

                b.Property<System.Guid>("TripId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("Won")
                    .HasColumnType("INTEGER");

                b.HasKey("Id");

                b.HasIndex("TripId");

                b.ToTable("TenderBids", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("AcceptedUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("ArrivedLate")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("BaseAmount")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("BidClosesUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("BookedAircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("Briefing")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("ClientCompany")
                    .HasColumnType("TEXT");

                b.Property<string>("ClientGroup")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ClientId")
                    .HasColumnType("TEXT");

                b.Property<string>("ClientName")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<bool>("ContinuedAfterDiversion")
                    .HasColumnType("INTEGER");

                b.Property<System.Guid?>("CopilotId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeadlineUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal?>("DemandPercent")
                    .HasColumnType("TEXT");

                b.Property<bool>("DepartedLate")
                    .HasColumnType("INTEGER");

                b.Property<System.DateTime>("DepartureWindowEndUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("DepartureWindowStartUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("DestinationIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<double>("DestinationRunwayFt")
                    .HasColumnType("REAL");

                b.Property<bool>("DirectToPlayer")
                    .HasColumnType("INTEGER");

                b.Property<double>("DistanceNm")
                    .HasColumnType("REAL");

                b.Property<string>("DivertedAtIcao")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("EmptyLegOfferId")
                    .HasColumnType("TEXT");

                b.Property<double>("EstimatedBlockHours")
                    .HasColumnType("REAL");

                b.Property<string>("EventId")
                    .HasColumnType("TEXT");

                b.Property<string>("EventName")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("ExpiresUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Fees")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("FirstBlockOutUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("HourlyRate")
                    .HasColumnType("TEXT");

                b.Property<bool>("IsFerry")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsFreelance")
                    .HasColumnType("INTEGER");

                b.Property<bool>("IsPremium")
                    .HasColumnType("INTEGER");

                b.Property<string>("ItineraryJson")
                    .HasColumnType("TEXT");

                b.Property<decimal>("LongRangeSurcharge")
                    .HasColumnType("TEXT");

                b.Property<decimal>("MarketPrice")
                    .HasColumnType("TEXT");

                b.Property<string>("MinClass")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("OfferedToCompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("OperatorAircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("OperatorAircraftRegistration")
                    .HasColumnType("TEXT");

                b.Property<string>("OperatorAircraftType")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("OperatorId")
                    .HasColumnType("TEXT");

                b.Property<string>("OperatorName")
                    .HasColumnType("TEXT");

                b.Property<string>("OriginIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<string>("Outcome")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("OutcomeNote")
                    .HasColumnType("TEXT");

                b.Property<int>("Pax")
                    .HasColumnType("INTEGER");

                b.Property<decimal>("PayoutPercent")
                    .HasColumnType("TEXT");

                b.Property<string>("PeakName")
                    .HasColumnType("TEXT");

                b.Property<decimal>("PeakSurcharge")
                    .HasColumnType("TEXT");

                b.Property<decimal>("PenaltyAmount")
                    .HasColumnType("TEXT");

                b.Property<decimal>("PilotSharePercent")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("PostedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Price")
                    .HasColumnType("TEXT");

                b.Property<string>("RegionId")
                    .HasMaxLength(64)
                    .HasColumnType("TEXT");

                b.Property<decimal>("RepositionCoverAmount")
                    .HasColumnType("TEXT");

                b.Property<string>("RepositionFromIcao")
                    .HasColumnType("TEXT");

                b.Property<double>("RepositionNm")
                    .HasColumnType("REAL");

                b.Property<decimal>("ReputationBonusAmount")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("ReturnOfTripId")
                    .HasColumnType("TEXT");

                b.Property<decimal>("Revenue")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("SettledUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("SoftRequirements")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<decimal>("StandbyAmount")
                    .HasColumnType("TEXT");

                b.Property<int>("StandbyDays")
                    .HasColumnType("INTEGER");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("TakenByOperatorName")
                    .HasMaxLength(128)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("TakenUtc")
                    .HasColumnType("TEXT");

                b.Property<string>("TenderKey")
                    .HasColumnType("TEXT");

                b.Property<string>("TenderKind")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<string>("Type")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<decimal>("UpgradeBonusAmount")
                    .HasColumnType("TEXT");

                b.Property<decimal>("UpgradeBonusPercentPerClass")
                    .HasColumnType("TEXT");

                b.Property<string>("WeatherCause")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("WeatherDelayUntilUtc")
                    .HasColumnType("TEXT");

                b.Property<bool>("WeatherDiversionWaived")
                    .HasColumnType("INTEGER");

                b.Property<string>("WeatherLog")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("ClientId");

                b.HasIndex("Status");

                b.ToTable("Trips", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
            {
                b.Property<System.Guid>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("AircraftId")
                    .HasColumnType("TEXT");

                b.Property<string>("ArrivalIcao")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("BlockOutUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("CompanyId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("CompletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("CreatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("DeletedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.Guid?>("FlightLogId")
                    .HasColumnType("TEXT");

                b.Property<string>("FlightNumber")
                    .HasColumnType("TEXT");

                b.Property<string>("FromIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<bool>("IsOccupied")
                    .HasColumnType("INTEGER");

                b.Property<string>("OfpAlternateIcao")
                    .HasColumnType("TEXT");

                b.Property<string>("OfpDetailsJson")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("OfpGeneratedUtc")
                    .HasColumnType("TEXT");

                b.Property<double?>("OfpPlannedBlockMinutes")
                    .HasColumnType("REAL");

                b.Property<double?>("OfpPlannedRampFuelLb")
                    .HasColumnType("REAL");

                b.Property<string>("OfpRoute")
                    .HasColumnType("TEXT");

                b.Property<int>("Sequence")
                    .HasColumnType("INTEGER");

                b.Property<string>("Status")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("TEXT");

                b.Property<int?>("Stop")
                    .HasColumnType("INTEGER");

                b.Property<string>("ToIcao")
                    .IsRequired()
                    .HasColumnType("TEXT");

                b.Property<System.Guid>("TripId")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime>("UpdatedUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("WindowEndUtc")
                    .HasColumnType("TEXT");

                b.Property<System.DateTime?>("WindowStartUtc")
                    .HasColumnType("TEXT");

                b.HasKey("Id");

                b.HasIndex("FlightLogId");

                b.HasIndex("TripId");

                b.ToTable("TripLegs", (string)null);
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
            {
                b.HasOne("BelveRo.Core.Domain.AircraftType", "Type")
                    .WithMany()
                    .HasForeignKey("AircraftTypeId")
                    .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("BelveRo.Core.Domain.Company", null)
                    .WithMany("Fleet")
                    .HasForeignKey("CompanyId")
                    .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Type");
            });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
            {
                b.HasOne("BelveRo.Core.Domain.Operator", null)
                    .WithMany("Fleet")
                    .HasForeignKey("OperatorId")
                    .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                    .IsRequired();
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
            {
                b.HasOne("BelveRo.Core.Domain.Client", "Client")
                    .WithMany()
                    .HasForeignKey("ClientId");

                b.Navigation("Client");
            });

            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
            {
                b.HasOne("BelveRo.Core.Domain.FlightLog", "FlightLog")
                    .WithMany()
                    .HasForeignKey("FlightLogId");

                b.HasOne("BelveRo.Core.Domain.Trip", null)
                    .WithMany("Legs")
                    .HasForeignKey("TripId")
                    .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("FlightLog");
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Company", b =>
            {
                b.Navigation("Fleet");
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Operator", b =>
            {
                b.Navigation("Fleet");
            });

            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
            {
                b.Navigation("Legs");
            });
#pragma warning restore 612, 618
        }
    }
}
