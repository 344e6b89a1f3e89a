/*
 * The save model as the migrations leave it, for EF Core to compare the current model with.
 */
using System;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    [DbContext(typeof(SaveDbContext))]
    partial class SaveDbContextModelSnapshot : ModelSnapshot
    {
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("BelveRo.Core.Domain.AgreementBid", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AgreementId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("BidderName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("OnTimePercent")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<double>("Percent")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("PlacedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Reputation")
                        .HasColumnType("REAL");

                    b.Property<double>("Score")
                        .HasColumnType("REAL");

                    b.Property<double>("Standing")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Won")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AgreementId");

                    b.ToTable("AgreementBids");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftTypeId")
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<bool>("CleanWhenDue")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionPercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Cycles")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeliveryDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ExecutiveLayout")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FlightsSinceClean")
                        .HasColumnType("INTEGER");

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

                    b.Property<DateTime?>("GuardFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HangarOvernight")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Never");

                    b.Property<DateTime?>("InFlightSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("InMaintenanceUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("LastEngineHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("LastEngineUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("LastMajorHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("LastMajorUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("LastMinorHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("LastMinorUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MaintenanceReserve")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ManagedForClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ManagementId")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("PaidUsd")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PaidUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ParkedAtIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("ParkedFboId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int?>("PayloadCapacityKg")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RentOutCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("RentOutHourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("RentalEarned")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RentedFromAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double>("RentedOutHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("RentedOutSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RentedOutTo")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RentedOutUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("StandJson")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tenure")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WearCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("YearBuilt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AircraftTypeId");

                    b.HasIndex("CompanyId");

                    b.HasIndex("DeletedUtc")
                        .HasFilter("\"DeletedUtc\" IS NOT NULL");

                    b.HasIndex("DeliveryDueUtc")
                        .HasFilter("\"DeliveryDueUtc\" IS NOT NULL");

                    b.HasIndex("ManagedForClientId")
                        .HasFilter("\"ManagedForClientId\" IS NOT NULL");

                    b.HasIndex("Registration")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NULL");

                    b.HasIndex("RentOutHourlyRate")
                        .HasFilter("\"RentOutHourlyRate\" IS NOT NULL");

                    b.HasIndex("RentedFromAircraftId")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NOT NULL");

                    b.HasIndex("RentedOutUntilUtc")
                        .HasFilter("\"RentedOutTo\" IS NOT NULL");

                    b.ToTable("Aircraft");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftListing", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<decimal>("AskingPrice")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionPercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Cycles")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ListedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RentedByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Seller")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SoldToOperatorUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("YearBuilt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TypeName");

                    b.ToTable("AircraftListings");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftOption", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("InstalledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Item")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextFeeUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("PlanRunning")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("PricePaid")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("NextFeeUtc")
                        .HasFilter("\"NextFeeUtc\" IS NOT NULL");

                    b.HasIndex("AircraftId", "Item")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL");

                    b.ToTable("AircraftOptions");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftRental", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DailyRate")
                        .HasColumnType("TEXT");

                    b.Property<double>("DamagePoints")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Deposit")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ListingId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OwnerAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OwnerCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Paid")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PaidThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RecalledUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.HasIndex("OwnerAircraftId");

                    b.HasIndex(new[] { "CompanyId" }, "IX_AircraftRentals_CompanyId_Open")
                        .HasFilter("\"EndedUtc\" IS NULL");

                    b.ToTable("AircraftRentals");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.AircraftType", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double?>("BaggageCapacityLb")
                        .HasColumnType("REAL");

                    b.Property<double?>("BaggageVolumeCuFt")
                        .HasColumnType("REAL");

                    b.Property<bool>("BasicOperatingWeightIsEmpty")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("BasicOperatingWeightLb")
                        .HasColumnType("REAL");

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

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("CruiseDiffVsJetCard")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeliveryYearsBasis")
                        .HasColumnType("TEXT");

                    b.Property<string>("DeliveryYearsSources")
                        .HasColumnType("TEXT");

                    b.Property<int?>("ExecutiveSeats")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ExecutiveSeatsSource")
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

                    b.Property<bool>("MaxPayloadIncludesCrew")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("MaxPayloadLb")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxZeroFuelWeightLb")
                        .HasColumnType("REAL");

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

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("WeightsBasis")
                        .HasColumnType("TEXT");

                    b.Property<string>("WeightsSource")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Icao");

                    b.HasIndex("JetCardName")
                        .IsUnique();

                    b.ToTable("AircraftTypes");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Checkride", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .HasColumnType("TEXT");

                    b.Property<int?>("AltitudeFt")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("BookedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FeeUsd")
                        .HasColumnType("TEXT");

                    b.Property<int?>("HeadingDeg")
                        .HasColumnType("INTEGER");

                    b.Property<decimal?>("InstructorUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastNote")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PassedFlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Rating")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<bool>("SchoolAircraft")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SchoolAirportIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("SchoolId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SchoolName")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Checkrides");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Client", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AgendaThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArchetypeId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("BandShift")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Company")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CurrentIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Group")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Household")
                        .HasColumnType("TEXT");

                    b.Property<string>("Industry")
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("TEXT")
                        .HasComputedColumnSql("json_extract(\"Profile\", '$.Industry')", false);

                    b.Property<string>("Intent")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("IntentEntryId")
                        .HasColumnType("TEXT");

                    b.Property<string>("IntentPlaceIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("IntentSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("IntentTripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("IntentUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastTripUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("LifeBudgetPercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("LifeDrawnUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LookingUntilUtc")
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

                    b.Property<Guid?>("ReferredById")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReferredForCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RetiredUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("SpentThisYear")
                        .HasColumnType("TEXT");

                    b.Property<string>("StatesJson")
                        .ValueGeneratedOnAddOrUpdate()
                        .HasColumnType("TEXT")
                        .HasComputedColumnSql("json_extract(\"Profile\", '$.States')", false);

                    b.Property<int>("TripYear")
                        .HasColumnType("INTEGER");

                    b.Property<double>("TripsPerYear")
                        .HasColumnType("REAL");

                    b.Property<int>("TripsThisYear")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("UsualOperatorId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WinBackUntilUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirmId");

                    b.HasIndex("HomeIcao");

                    b.HasIndex("RegionId");

                    b.ToTable("Clients");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientAgendaEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DemandPercent")
                        .HasColumnType("REAL");

                    b.Property<string>("EventId")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("FirmDateKey")
                        .HasMaxLength(96)
                        .HasColumnType("TEXT");

                    b.Property<double>("FlexDays")
                        .HasColumnType("REAL");

                    b.Property<int>("Importance")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastMomentUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<int>("Party")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PlaceIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PostAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TripType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirmDateKey");

                    b.HasIndex("ProjectId");

                    b.HasIndex("ClientId", "StartUtc");

                    b.HasIndex("RegionId", "Status", "PostAtUtc");

                    b.ToTable("ClientAgendaEntries");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientComplaint", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Answer")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AnswerByUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CreditLeft")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CreditUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(600)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TripRevenue")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "ClientId");

                    b.ToTable("ClientComplaints");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientContact", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AnnouncedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Channel")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CreditLeft")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CreditUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DataJson")
                        .HasMaxLength(2000)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeadlineUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("ForecastMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("JudgedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<int>("LeadMinutes")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(600)
                        .HasColumnType("TEXT");

                    b.Property<double>("Loyalty")
                        .HasColumnType("REAL");

                    b.Property<string>("MoveAnswer")
                        .HasColumnType("TEXT");

                    b.Property<double>("MoveLoyalty")
                        .HasColumnType("REAL");

                    b.Property<double>("MoveOddsPercent")
                        .HasColumnType("REAL");

                    b.Property<string>("Remedy")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("RemedyUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reply")
                        .HasMaxLength(600)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReplyKind")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReplyUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Result")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("SentUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("SharePercent")
                        .HasColumnType("REAL");

                    b.Property<int>("Stop")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ToAssistant")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ToName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Updates")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ReplyUtc")
                        .HasFilter("\"Reply\" IS NULL");

                    b.HasIndex("CompanyId", "TripId");

                    b.HasIndex("CompanyId", "ClientId", "SentUtc");

                    b.HasIndex(new[] { "Kind" }, "IX_ClientContacts_Kind_Unjudged")
                        .HasFilter("\"Result\" IS NULL");

                    b.ToTable("ClientContacts");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientHistory", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Data")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClientId", "AtUtc");

                    b.HasIndex("CompanyId", "ClientId", "Kind");

                    b.ToTable("ClientHistories");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientProject", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Dates")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EndUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlaceIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlaceName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ToldCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClientId", "Status");

                    b.HasIndex("Status", "EndUtc");

                    b.ToTable("ClientProjects");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientRelation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("BadTripsInARow")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("CameWithOperatorId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CardCollectedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CardIntroductionUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CardOfferUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CardVouchUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CardWords")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FirstCallUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("HeardBadUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDormant")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastReferralUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastTripUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LifetimeSpend")
                        .HasColumnType("TEXT");

                    b.Property<double>("Loyalty")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("LoyaltyFadedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReferralDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("SecondReferralOwed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("TripsFlown")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClientId");

                    b.HasIndex("CompanyId", "ClientId")
                        .IsUnique();

                    b.HasIndex("CompanyId", "LastTripUtc");

                    b.HasIndex("CompanyId", "Loyalty");

                    b.ToTable("ClientRelations");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Company", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ActiveAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirlineCode")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FinanceCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeBaseIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsSandbox")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LoanDefaultUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LogoBlockedUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LogoFont")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("LogoImageHash")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("LogoInitials")
                        .HasMaxLength(3)
                        .HasColumnType("TEXT");

                    b.Property<string>("LogoMark")
                        .HasMaxLength(24)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LookChangedDayUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("LookChanges")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LookPrimary")
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("LookSecondary")
                        .HasMaxLength(7)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OverdraftInterestAccrued")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PilotArrivesUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PilotLocationIcao")
                        .HasColumnType("TEXT");

                    b.Property<double>("PilotReputation")
                        .HasColumnType("REAL");

                    b.Property<bool>("RankingsHidden")
                        .HasColumnType("INTEGER");

                    b.Property<double>("ReputationCorporate")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("ReputationDriftedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("ReputationMedical")
                        .HasColumnType("REAL");

                    b.Property<double>("ReputationSports")
                        .HasColumnType("REAL");

                    b.Property<double>("ReputationVip")
                        .HasColumnType("REAL");

                    b.Property<string>("SimBriefIdentity")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("TelephonyCallsign")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AccountId");

                    b.HasIndex("AirlineCode")
                        .IsUnique()
                        .HasDatabaseName("IX_Companies_ActiveAirlineCode")
                        .HasFilter("\"AirlineCode\" IS NOT NULL AND \"DeletedUtc\" IS NULL");

                    b.HasIndex("FinanceCheckedUtc");

                    b.ToTable("Companies");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.CompanyLogo", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Bytes")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Hash")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UploadedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId")
                        .IsUnique();

                    b.ToTable("CompanyLogos");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Contract", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AwardedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BidClosesUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("CancelledCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientCompany")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientGroup")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("ComfortRated")
                        .HasColumnType("INTEGER");

                    b.Property<double>("ComfortTotal")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ContractKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestinationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("EndNote")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<int>("FlownCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("LateCount")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("MarketPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("MinClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("MissedCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Occurrences")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("OfferExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OfferPrice")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OfferedToCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("PatternJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("PaxMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PaxMin")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("PostedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ProjectId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RenewalDecidedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RenewalNote")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RenewalOfContractId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RenewedByContractId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SoftRequirements")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("TakenByOperatorName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Team")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("TripType")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("WaivedCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Weeks")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ClientId");

                    b.HasIndex("CompanyId");

                    b.HasIndex("ContractKey")
                        .IsUnique();

                    b.HasIndex("FirmId");

                    b.HasIndex("Status");

                    b.HasIndex("Status", "RegionId");

                    b.ToTable("Contracts");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ContractBid", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("BidderName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsPlayer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PlacedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<double>("Reputation")
                        .HasColumnType("REAL");

                    b.Property<double>("Score")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Won")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContractId");

                    b.ToTable("ContractBids");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ContractOccurrence", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("BlockHours")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DepartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DistanceNm")
                        .HasColumnType("REAL");

                    b.Property<string>("EventId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventName")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MarketPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<int>("Pax")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Penalty")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("SettledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.HasIndex("ContractId", "Sequence");

                    b.ToTable("ContractOccurrences");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.CrewDutyPeriod", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CrewMemberId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EndUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("FlightHours")
                        .HasColumnType("REAL");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("OverLimitMinutes")
                        .HasColumnType("REAL");

                    b.Property<int>("Pilots")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CrewMemberId", "EndUtc");

                    b.ToTable("CrewDuties");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.CrewLeg", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AlternateIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double>("AlternateNm")
                        .HasColumnType("REAL");

                    b.Property<string>("ArrivalIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Bounces")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CaptainId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("CruiseKtas")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DistanceNm")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DivertedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DoneUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirstOfficerId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double?>("FuelBlockOutGal")
                        .HasColumnType("REAL");

                    b.Property<bool>("GustyAtDeparture")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LandingUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Log")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextMomentUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("OverspeedSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("Phase")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PlannedBlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PlannedBlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("PlannedBurnGal")
                        .HasColumnType("REAL");

                    b.Property<double>("PlannedFuelGal")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("PlannedLandingUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PlannedReportUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PlannedTakeoffUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReliefPilot2Id")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ReliefPilotId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReportedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("RideLateralRmsG")
                        .HasColumnType("REAL");

                    b.Property<double?>("RideVerticalRmsG")
                        .HasColumnType("REAL");

                    b.Property<long>("Seed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<double>("SteepBankSeconds")
                        .HasColumnType("REAL");

                    b.Property<bool>("StormAtDeparture")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("TakeoffUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double?>("TouchdownFpm")
                        .HasColumnType("REAL");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TripLegId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WeatherHeldSinceUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CaptainId");

                    b.HasIndex("FirstOfficerId");

                    b.HasIndex("NextMomentUtc");

                    b.HasIndex("ReliefPilot2Id");

                    b.HasIndex("ReliefPilotId");

                    b.HasIndex("TripId");

                    b.ToTable("CrewLegs");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.CrewMember", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ArrivesUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AvailableUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CameWithOperatorId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Contract")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DayEndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DayRate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Discipline")
                        .HasColumnType("INTEGER");

                    b.Property<string>("FormerName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("Handling")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("HiredUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastPaidDayUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LeavesUtc")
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

                    b.Property<string>("NameKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextPayUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NightsAwayFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PayHeldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Ratings")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReleasedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RenamedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Role")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("Service")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("TotalHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("TrainingUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ArrivesUtc")
                        .HasFilter("\"ArrivesUtc\" IS NOT NULL");

                    b.HasIndex("Handling")
                        .HasFilter("\"Handling\" = 0");

                    b.HasIndex("LeavesUtc")
                        .HasFilter("\"LeavesUtc\" IS NOT NULL");

                    b.HasIndex("NameKey")
                        .IsUnique();

                    b.HasIndex("NextPayUtc")
                        .HasFilter("\"NextPayUtc\" IS NOT NULL");

                    b.HasIndex("NightsAwayFromUtc")
                        .HasFilter("\"NightsAwayFromUtc\" IS NOT NULL");

                    b.HasIndex("PayHeldUntilUtc")
                        .HasFilter("\"PayHeldUntilUtc\" IS NOT NULL");

                    b.HasIndex("Contract", "Status");

                    b.HasIndex("Status", "RegionId");

                    b.HasIndex(new[] { "CompanyId" }, "IX_Crew_CompanyId_NoRole")
                        .HasFilter("\"Role\" IS NULL");

                    b.ToTable("Crew");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.CrewTraining", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("BookedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CompletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CrewMemberId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FeeUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("PilotName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("SchoolName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CrewMemberId");

                    b.HasIndex("Status", "EndsUtc");

                    b.HasIndex("CompanyId", "Status", "EndsUtc");

                    b.ToTable("CrewTrainings");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.EmptyLegOffer", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double>("BlockHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DepartsUtc")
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

                    b.Property<DateTime>("PostedUtc")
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

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Status");

                    b.ToTable("EmptyLegOffers");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FboArrivalDay", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Day")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("Npc")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Players")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Day");

                    b.HasIndex("FboId", "Day")
                        .IsUnique();

                    b.ToTable("FboArrivalDays");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FboContract", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("BreachMonths")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ChainKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ChainName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("EndReason")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("LastMonthBreached")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LastMonthCounted")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LastMonthKept")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("LastMonthSaved")
                        .HasColumnType("TEXT");

                    b.Property<string>("Level")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LockoutUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("MonthFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfferExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfferedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RenewsUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OfferedUtc")
                        .HasFilter("\"OfferedUtc\" IS NOT NULL");

                    b.HasIndex("Status");

                    b.HasIndex("CompanyId", "Status");

                    b.ToTable("FboContracts");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FboUse", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ChainKey")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("CostBasis")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Exemption")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<double>("Gallons")
                        .HasColumnType("REAL");

                    b.Property<decimal>("HandlingDue")
                        .HasColumnType("TEXT");

                    b.Property<bool>("HandlingWaived")
                        .HasColumnType("INTEGER");

                    b.Property<bool?>("Kept")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Paid")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Posted")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Saved")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ContractId");

                    b.HasIndex("AircraftId", "AtUtc");

                    b.HasIndex("CompanyId", "AtUtc");

                    b.HasIndex("Kind", "AtUtc");

                    b.HasIndex("CompanyId", "FboId", "AtUtc");

                    b.ToTable("FboUses");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Firm", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AssistantName")
                        .HasMaxLength(96)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DealBuyerFirmId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DealOpenedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DealSignsUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Debt")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("DebtUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DrawnUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FoldedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FoundedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Group")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Health")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Steady");

                    b.Property<DateTime?>("HealthSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HqIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Industry")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("IntroducerClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("IntroductionCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("IntroductionDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsHeadOffice")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LastIntroducedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("MaxTravellers")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("NetworkId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Offices")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ParentFirmId")
                        .HasColumnType("TEXT");

                    b.Property<int>("People")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("PreferredCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PreferredHeldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PreferredSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ShuttleOfficeIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SplitFromFirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TakeoverParent")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("TakeoverUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("DealSignsUtc");

                    b.HasIndex("NetworkId");

                    b.HasIndex("ParentFirmId");

                    b.HasIndex("PreferredCompanyId");

                    b.HasIndex("ShuttleOfficeIcao");

                    b.HasIndex("RegionId", "FoldedUtc");

                    b.HasIndex("RegionId", "Name")
                        .IsUnique();

                    b.ToTable("Firms");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FirmAccount", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtRiskFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtRiskUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<int>("KeptTrips")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ResolvedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Risk")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirmId", "CompanyId")
                        .IsUnique();

                    b.HasIndex("Risk", "AtRiskUntilUtc");

                    b.ToTable("FirmAccounts");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightLog", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftTypeName")
                        .HasColumnType("TEXT");

                    b.Property<string>("AppliedResultJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AppliedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalIcao")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Bounces")
                        .HasColumnType("INTEGER");

                    b.Property<double>("CabinRateSeconds")
                        .HasColumnType("REAL");

                    b.Property<int>("CabinSignChanges")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CabinSignOffAtLanding")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CabinSignOffAtTakeoff")
                        .HasColumnType("INTEGER");

                    b.Property<double>("CabinSignOffRoughSeconds")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("CaptainId")
                        .HasColumnType("TEXT");

                    b.Property<bool?>("ColdStart")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("ConditionWear")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("CopilotId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Crashed")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DepartureIcao")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double?>("DescentCallMinutes")
                        .HasColumnType("REAL");

                    b.Property<double?>("DrinksServedMinutes")
                        .HasColumnType("REAL");

                    b.Property<bool>("DrinksSpilled")
                        .HasColumnType("INTEGER");

                    b.Property<double>("FlapOverspeedSeconds")
                        .HasColumnType("REAL");

                    b.Property<double?>("FlapsAtLanding")
                        .HasColumnType("REAL");

                    b.Property<double?>("FlapsAtTakeoff")
                        .HasColumnType("REAL");

                    b.Property<int>("FlightsSinceClean")
                        .HasColumnType("INTEGER");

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

                    b.Property<double>("HighGSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("InflightCredit")
                        .HasColumnType("REAL");

                    b.Property<string>("InflightCreditWords")
                        .HasColumnType("TEXT");

                    b.Property<double>("InflightPenalty")
                        .HasColumnType("REAL");

                    b.Property<string>("InflightPenaltyWords")
                        .HasColumnType("TEXT");

                    b.Property<double>("InterruptedSeconds")
                        .HasColumnType("REAL");

                    b.Property<int>("InterruptionCount")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsSynthetic")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LandingUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("MaxAltitudeFt")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxBankDeg")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxCabinAltitudeFt")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxCabinClimbFpm")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxCabinDescentFpm")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxG")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxPitchDownDeg")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxPitchUpDeg")
                        .HasColumnType("REAL");

                    b.Property<double?>("MaxTaxiSpeedKt")
                        .HasColumnType("REAL");

                    b.Property<double?>("MealServedMinutes")
                        .HasColumnType("REAL");

                    b.Property<bool>("MealSpilled")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("MinG")
                        .HasColumnType("REAL");

                    b.Property<string>("Outcome")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("OverspeedSeconds")
                        .HasColumnType("REAL");

                    b.Property<int>("PassengerAnnouncements")
                        .HasColumnType("INTEGER");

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

                    b.Property<double?>("RideWarnedShare")
                        .HasColumnType("REAL");

                    b.Property<string>("ShareId")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SharedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("SimAircraftTitle")
                        .HasColumnType("TEXT");

                    b.Property<double>("SteepBankSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("SteepPitchSeconds")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("TakeoffUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("TaxiOverSpeedSeconds")
                        .HasColumnType("REAL");

                    b.Property<double?>("TouchdownG")
                        .HasColumnType("REAL");

                    b.Property<double?>("TouchdownVerticalSpeedFpm")
                        .HasColumnType("REAL");

                    b.Property<double>("UnaskedCabinCredit")
                        .HasColumnType("REAL");

                    b.Property<string>("UnaskedCabinExtras")
                        .HasColumnType("TEXT");

                    b.Property<double>("UncleanCabinPenalty")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("VoidReason")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RecordingFile");

                    b.HasIndex("ShareId")
                        .IsUnique();

                    b.HasIndex("CompanyId", "BlockOutUtc");

                    b.ToTable("FlightLogs");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightRecordingData", b =>
                {
                    b.Property<Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<DateTime>("UploadedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId");

                    b.ToTable("FlightRecordings");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightSession", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("AltitudeFt")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientFlightId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FinishedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("GroundSpeedKt")
                        .HasColumnType("REAL");

                    b.Property<double?>("HeadingDeg")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("LastPointUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastReportUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastSampleUtc")
                        .HasColumnType("TEXT");

                    b.Property<long>("LastSequence")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("Latitude")
                        .HasColumnType("REAL");

                    b.Property<Guid?>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LegResult")
                        .HasColumnType("TEXT");

                    b.Property<double?>("LiveShare")
                        .HasColumnType("REAL");

                    b.Property<double?>("Longitude")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("OpenedUtc")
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

                    b.Property<DateTime?>("RecordingUploadedUtc")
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

                    b.Property<DateTime?>("ReviewedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ServerCabin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("SettlementNote")
                        .HasColumnType("TEXT");

                    b.Property<string>("SettlementOutcome")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("SettlementPenalty")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("SettlementRevenue")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Streamed")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Suspended")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TrackJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "ClientFlightId");

                    b.HasIndex("Status", "FinishedUtc");

                    b.ToTable("FlightSessions");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightStreamChunk", b =>
                {
                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<string>("EventsJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FinishedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastSampleUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("SampleCount")
                        .HasColumnType("INTEGER");

                    b.HasKey("SessionId", "Sequence");

                    b.ToTable("FlightStreamChunks");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightTraceData", b =>
                {
                    b.Property<Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<int>("SampleCount")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UploadedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId");

                    b.ToTable("FlightTraces");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightTrackPoint", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<double>("AltitudeFt")
                        .HasColumnType("REAL");

                    b.Property<Guid>("CompanyId")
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

                    b.Property<DateTime>("ReceivedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("WallUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("SessionId", "WallUtc");

                    b.ToTable("FlightTrackPoints");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.HangarRental", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .ValueGeneratedOnAdd()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT")
                        .HasDefaultValue("Monthly");

                    b.Property<decimal>("MonthlyRent")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("NextPayUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("NightlyRent")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NightsBilledThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.HasIndex("Kind", "EndedUtc");

                    b.HasIndex("Kind", "NextPayUtc")
                        .HasFilter("\"EndedUtc\" IS NULL");

                    b.ToTable("HangarRentals");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.JetCard", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AgreementId")
                        .HasColumnType("TEXT");

                    b.Property<int>("CallsFlown")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CallsMissed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CardClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("End")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("HolderName")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double>("Hours")
                        .HasColumnType("REAL");

                    b.Property<double>("HoursLeft")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("OfferExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OfferTripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfferedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PeakSurcharge")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("RatePerHour")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Refunded")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RenewsCardId")
                        .HasColumnType("TEXT");

                    b.Property<int>("Seats")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("SoldUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirmId")
                        .HasFilter("\"FirmId\" IS NOT NULL");

                    b.HasIndex("CompanyId", "Status");

                    b.HasIndex("Status", "ClientId");

                    b.ToTable("JetCards");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.LedgerEntry", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MirrorOfId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("OccurredUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "OccurredUtc");

                    b.HasIndex("CompanyId", "TripId");

                    b.ToTable("LedgerEntries");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.LegService", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Catering")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Champagne")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("ChargedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ClientPays")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Cost")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OnTheHouse")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.HasIndex("LegId", "Kind")
                        .IsUnique();

                    b.ToTable("LegServices");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Loan", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("AnnualRatePercent")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Balance")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("ConditionAtStart")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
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

                    b.Property<DateTime>("NextDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("PaymentsMade")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PeriodDays")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Principal")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("TermMonths")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Status", "NextDueUtc");

                    b.ToTable("Loans");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.MaintenanceWork", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("AtShop")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionAfter")
                        .HasColumnType("REAL");

                    b.Property<double>("ConditionBefore")
                        .HasColumnType("REAL");

                    b.Property<decimal>("Cost")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DoneUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FromCash")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FromReserve")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.ToTable("MaintenanceWorks");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ManagementAgreement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<double>("AllowanceHours")
                        .HasColumnType("REAL");

                    b.Property<double>("AllowanceUsedHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("AllowanceYearFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("BaseIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionPercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("End")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FeePerMonth")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LastReviewJson")
                        .HasMaxLength(4096)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastReviewUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ListingId")
                        .HasColumnType("TEXT");

                    b.Property<int>("MaxDaysAway")
                        .HasColumnType("INTEGER");

                    b.Property<string>("MissesJson")
                        .HasMaxLength(1024)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextFeeUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("NoPets")
                        .HasColumnType("INTEGER");

                    b.Property<string>("NoticeBy")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NoticeUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfferExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfferedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("OwnerName")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PilotId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<double>("SharePercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("YearBuilt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId")
                        .HasFilter("\"AircraftId\" IS NOT NULL");

                    b.HasIndex("FirmId")
                        .HasFilter("\"FirmId\" IS NOT NULL");

                    b.HasIndex("CompanyId", "Status");

                    b.HasIndex("Status", "ClientId");

                    b.ToTable("ManagementAgreements");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketDayTotal", b =>
                {
                    b.Property<int>("Day")
                        .HasColumnType("INTEGER");

                    b.Property<string>("RegionId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Class")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<int>("Jobs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("RepeatJobs")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RepeatRevenueUsd")
                        .HasColumnType("INTEGER");

                    b.Property<long>("RevenueUsd")
                        .HasColumnType("INTEGER");

                    b.HasKey("Day", "RegionId", "Class", "Source", "Outcome");

                    b.ToTable("MarketDayTotals");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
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

                    b.ToTable("MarketEvents");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketRegion", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AdvancedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportWorkJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AirportWorkSampledUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Companies")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("CompaniesHeldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DemandPercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("FirmsMonthUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("NpcTurnedAway")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("OperatorsMonthUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OperatorsSettledUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReactionsMonthUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<double>("ServedJobs")
                        .HasColumnType("REAL");

                    b.Property<double>("UnservedJobs")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RegionId")
                        .IsUnique();

                    b.ToTable("MarketRegions");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketSnapshot", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ClassesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("GigsExpired")
                        .HasColumnType("INTEGER");

                    b.Property<int>("GigsPosted")
                        .HasColumnType("INTEGER");

                    b.Property<double>("Hours")
                        .HasColumnType("REAL");

                    b.Property<string>("NpcTakenJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("OpenGigs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("OpenMarket")
                        .HasColumnType("INTEGER");

                    b.Property<string>("PostedJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("Regions")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SeededRegions")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("TakenUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Target")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TakenUtc");

                    b.ToTable("MarketSnapshots");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.MarketTakeUpTotal", b =>
                {
                    b.Property<int>("Day")
                        .HasColumnType("INTEGER");

                    b.Property<int>("MoneyBand")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PriceBand")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Outcome")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<int>("Jobs")
                        .HasColumnType("INTEGER");

                    b.HasKey("Day", "MoneyBand", "PriceBand", "Outcome");

                    b.ToTable("MarketTakeUpTotals");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.NewsItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("AtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Detail")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("Headline")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Icao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Scope")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tone")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("UntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Weight")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AtUtc");

                    b.HasIndex("CompanyId");

                    b.HasIndex("Key");

                    b.HasIndex("Kind", "AtUtc");

                    b.HasIndex("OperatorId", "AtUtc");

                    b.HasIndex("Scope", "RegionId");

                    b.ToTable("NewsItems");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Operator", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AcquiredByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AcquiredUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BaseCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("BaseFboId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<double>("BaseGallonsPerDay")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("BaseReviewUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("BaseScore")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("BasedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BookedThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BooksFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Cash")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("DaysInRed")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FoldedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FoundedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Health")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastTradeUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("MergedIntoId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("MergedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("StrugglingDays")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("UtilizationPercent")
                        .HasColumnType("REAL");

                    b.Property<double>("WindowBlockHours")
                        .HasColumnType("REAL");

                    b.Property<decimal>("WindowCosts")
                        .HasColumnType("TEXT");

                    b.Property<double>("WindowJobs")
                        .HasColumnType("REAL");

                    b.Property<decimal>("WindowRevenue")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WindowUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("HomeIcao");

                    b.HasIndex("NameKey")
                        .IsUnique();

                    b.HasIndex("RegionId");

                    b.ToTable("Operators");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MonthlyCharge")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RentCheaperFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RentedByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("YearBuilt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("OperatorId");

                    b.ToTable("OperatorAircraft");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorDeal", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AnswerDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ApproachedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AskExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("AskUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("BookJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClosesUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CounterDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("CounterOddsPercent")
                        .HasColumnType("REAL");

                    b.Property<decimal?>("CounterUsd")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("DepositUsd")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Financed")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("FleetValueUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("LeanPercent")
                        .HasColumnType("REAL");

                    b.Property<string>("Note")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("PriceUsd")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RemindedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("WorkUsd")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Status");

                    b.HasIndex("OperatorId", "Status");

                    b.HasIndex("Status", "AnswerDueUtc");

                    b.HasIndex("Status", "ClosesUtc");

                    b.ToTable("OperatorDeals");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorFormerName", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("NameKey")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("RenamedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ShownUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("NameKey");

                    b.HasIndex("OperatorId");

                    b.ToTable("OperatorFormerNames");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorReaction", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AnsweredUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CrewMemberId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CrewName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Icao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<double>("Percent")
                        .HasColumnType("REAL");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Routes")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<double>("SharePercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("StartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("TakeFactor")
                        .HasColumnType("REAL");

                    b.Property<DateTime?>("UntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Status");

                    b.HasIndex("RegionId", "Status");

                    b.ToTable("OperatorReactions");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorRelation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastEventUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PartnerUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Score")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("ScoreUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Standing")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("StandingSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OperatorId");

                    b.HasIndex("CompanyId", "OperatorId")
                        .IsUnique();

                    b.HasIndex("Standing", "ScoreUtc");

                    b.ToTable("OperatorRelations");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorRelationEvent", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<string>("Line")
                        .IsRequired()
                        .HasMaxLength(240)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<double>("Points")
                        .HasColumnType("REAL");

                    b.Property<string>("RefId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "OperatorId", "AtUtc");

                    b.HasIndex("CompanyId", "OperatorId", "Kind", "RefId")
                        .IsUnique();

                    b.ToTable("OperatorRelationEvents");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorStation", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClosedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Icao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("OpenedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("WeakMonths")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("Icao");

                    b.HasIndex("OperatorId");

                    b.ToTable("OperatorStations");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OwnedFbo", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("AccruedIncome")
                        .HasColumnType("TEXT");

                    b.Property<double>("AccruedVisits")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("AcquiredUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Concierge")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ConferenceRoom")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("CrewCars")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CrewLounge")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CsrHours")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Customs")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("LineCrew")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LineCrewFrom")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LineCrewReadyUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Lounge")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("MonthlyCost")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("NextPayUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OfferingsSet")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("OpenedNew")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("PriceAdjust")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PurchasePrice")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ScoresChangedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScoresFrom")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("SettledThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SoldUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Upkeep")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AirportIcao");

                    b.HasIndex(new[] { "CompanyId" }, "IX_OwnedFbos_CompanyId_Held")
                        .HasFilter("\"SoldUtc\" IS NULL");

                    b.ToTable("OwnedFbos");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.PassOnOffer", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AnsweredUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("HoldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("OfferedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Partner")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Status");

                    b.HasIndex("Status", "ExpiresUtc");

                    b.HasIndex("TripId", "CompanyId")
                        .IsUnique();

                    b.HasIndex("CompanyId", "ClientId", "HoldUntilUtc");

                    b.ToTable("PassOnOffers");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.PilotRating", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EarnedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Code")
                        .IsUnique();

                    b.ToTable("PilotRatings");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.PositioningPlan", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double>("BlockHours")
                        .HasColumnType("REAL");

                    b.Property<bool>("ByFerryCrew")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ForDepartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ForTripId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Noticed")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("PlannedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("QuotedFee")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CompanyId", "Status", "PlannedUtc");

                    b.ToTable("PositioningPlans");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ReputationEvent", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("After")
                        .HasColumnType("REAL");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Delta")
                        .HasColumnType("REAL");

                    b.Property<string>("Group")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double?>("LoyaltyAfter")
                        .HasColumnType("REAL");

                    b.Property<double?>("LoyaltyDelta")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("OccurredUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OccurredUtc");

                    b.ToTable("ReputationEvents");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.RivalOffer", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AnsweredUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<double>("Percent")
                        .HasColumnType("REAL");

                    b.Property<decimal>("Rebate")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClientId", "CreatedUtc");

                    b.HasIndex("FirmId", "CreatedUtc");

                    b.HasIndex("CompanyId", "Status", "ExpiresUtc");

                    b.ToTable("RivalOffers");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Roadshow", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("Bankers")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("EndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FirmName")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<string>("HqIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("LeadClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("PartyIds")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("PublicLineUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("RoadshowKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("StopsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FirmId");

                    b.HasIndex("RoadshowKey")
                        .IsUnique();

                    b.HasIndex("TripId");

                    b.HasIndex("Status", "StartsUtc");

                    b.ToTable("Roadshows");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Squawk", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Category")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Cause")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double?>("CeilingFt")
                        .HasColumnType("REAL");

                    b.Property<string>("Code")
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("ConditionAtRaise")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeferUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FixedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("FlownBeyondLimit")
                        .HasColumnType("INTEGER");

                    b.Property<double>("GrowsPercentPer10Hours")
                        .HasColumnType("REAL");

                    b.Property<double>("HoursOpen")
                        .HasColumnType("REAL");

                    b.Property<string>("Limit")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PaidByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("PartsPercent")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("RaisedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("RepairDays")
                        .HasColumnType("REAL");

                    b.Property<double>("RepairHours")
                        .HasColumnType("REAL");

                    b.Property<decimal?>("RepairPaidUsd")
                        .HasColumnType("TEXT");

                    b.Property<double?>("RunwayFactor")
                        .HasColumnType("REAL");

                    b.Property<string>("Severity")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("System")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Tier")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.ToTable("Squawks");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Subcharter", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BookedAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ConfirmedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FailToldUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GoodwillOwed")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("GoodwillPaid")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastLandsUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("LegsLanded")
                        .HasColumnType("INTEGER");

                    b.Property<double>("NoticeLoyalty")
                        .HasColumnType("REAL");

                    b.Property<Guid>("OperatorAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("PlanJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Quote")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Refunded")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<string>("Seed")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("SetsOffUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SettledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Told")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.HasIndex("CompanyId", "ConfirmedUtc");

                    b.HasIndex("OperatorAircraftId", "Status");

                    b.HasIndex("Status", "SetsOffUtc");

                    b.HasIndex("OperatorId", "ClientId", "ConfirmedUtc");

                    b.ToTable("Subcharters");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TenderBid", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("BidderName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsPlayer")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PlacedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<double>("Reputation")
                        .HasColumnType("REAL");

                    b.Property<double>("Score")
                        .HasColumnType("REAL");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("VouchedByClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("VouchedByName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Won")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.ToTable("TenderBids");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TimeAgreement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Concession")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FromUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<double>("Loyalty")
                        .HasColumnType("REAL");

                    b.Property<int>("Stop")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ToUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.HasIndex("ClientId", "CompanyId", "CreatedUtc");

                    b.ToTable("TimeAgreements");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TravelAgreement", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AgreementKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BidsCloseUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("BlockHours")
                        .HasColumnType("REAL");

                    b.Property<int>("CallsAtReview")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CallsOffered")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Class")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("EndNote")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndsUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("ExpectedHours")
                        .HasColumnType("REAL");

                    b.Property<Guid>("FirmId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FirmName")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<string>("HolderName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("HqIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("IntroductionDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("JetCardId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastReviewUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MarketRate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("NextReviewUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfferExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OfferedToCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PassedByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("Percent")
                        .HasColumnType("REAL");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RenewalOfAgreementId")
                        .HasColumnType("TEXT");

                    b.Property<int>("ReviewsUnder")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("StartsUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AgreementKey")
                        .IsUnique();

                    b.HasIndex("CompanyId");

                    b.HasIndex("FirmId", "Status");

                    b.HasIndex("Status", "BidsCloseUtc");

                    b.HasIndex("Status", "NextReviewUtc");

                    b.ToTable("TravelAgreements");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TravelTicket", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ArrivesUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Carrier")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CrewMemberId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("PassengerName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("Reference")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Seat")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("SetsOffUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripLegId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Usd")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripLegId");

                    b.HasIndex("CompanyId", "ArrivesUtc");

                    b.ToTable("TravelTickets");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AboardNames")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("AcceptedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AgendaEntryId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AgreementId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ArrivedLate")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("AugmentedCrewAmount")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("BaseAmount")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BidClosesUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BookedAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BookedCaptainId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("BookedFirstOfficerId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Briefing")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CallFailToldUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CallKeptUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CaptainId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ChangeFeeAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientCancelDue")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientCancelReason")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClientCancelsAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientCompany")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientFromIcao")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientGroup")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("ClientPayoutPercent")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ClientReturnUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientToIcao")
                        .HasColumnType("TEXT");

                    b.Property<string>("ColleagueOfName")
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ContinuedAfterDiversion")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("CopilotId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DatedBy")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeadlineUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("DemandPercent")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DepartedLate")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("DepartureWindowEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DepartureWindowStartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestinationIcao")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double>("DestinationRunwayFt")
                        .HasColumnType("REAL");

                    b.Property<bool>("DirectToPlayer")
                        .HasColumnType("INTEGER");

                    b.Property<string>("DisruptionNote")
                        .HasColumnType("TEXT");

                    b.Property<double>("DistanceNm")
                        .HasColumnType("REAL");

                    b.Property<string>("DivertedAtIcao")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EarliestDepartureUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("EmptyLegOfferId")
                        .HasColumnType("TEXT");

                    b.Property<double>("EstimatedBlockHours")
                        .HasColumnType("REAL");

                    b.Property<decimal>("EventFees")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventFeesFor")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventName")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventTier")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FeeWaivedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Fees")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FirstBlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FirstCallReason")
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("FirstCallUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ForOperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ForOperatorName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ForOperatorTripId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FuelStopAmount")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsFerry")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFreelance")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsOwnerTrip")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPremium")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsWorkingFlight")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ItineraryJson")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("JetCardId")
                        .HasColumnType("TEXT");

                    b.Property<int?>("LatePromptedStop")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("LatePromptedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("LiftForCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LongRangeSurcharge")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("ManagementId")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("MarketPercent")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MarketPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("MinClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OfferedToCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OperatorAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorAircraftRegistration")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorAircraftType")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("OperatorId")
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

                    b.Property<DateTime?>("PassOnAtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PassOnReason")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("PassedOnById")
                        .HasColumnType("TEXT");

                    b.Property<string>("PassedOnByName")
                        .HasMaxLength(128)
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

                    b.Property<string>("PlannedFuelStops")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PostedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<bool>("PriceAgreed")
                        .HasColumnType("INTEGER");

                    b.Property<string>("QueueProblem")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<bool>("QuickStops")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ReferredByName")
                        .HasMaxLength(128)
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

                    b.Property<string>("RequestResultsJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("RestStops")
                        .HasColumnType("INTEGER");

                    b.Property<Guid?>("ReturnOfTripId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Revenue")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("RoadshowId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SettledUtc")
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

                    b.Property<Guid?>("SubcharterId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SuggestedFuelStops")
                        .HasColumnType("TEXT");

                    b.Property<string>("TakenByOperatorName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("TakenUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("TenderKey")
                        .HasColumnType("TEXT");

                    b.Property<string>("TenderKind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("TimeCreditAmount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UpgradeBonusAmount")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UpgradeBonusPercentPerClass")
                        .HasColumnType("TEXT");

                    b.Property<string>("WeatherCause")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WeatherDelayUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("WeatherDiversionWaived")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WeatherLog")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double?>("WifiCoveredPercent")
                        .HasColumnType("REAL");

                    b.Property<string>("WonFromName")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AcceptedUtc")
                        .HasFilter("\"AcceptedUtc\" IS NOT NULL");

                    b.HasIndex("AgendaEntryId");

                    b.HasIndex("AgreementId");

                    b.HasIndex("BookedCaptainId");

                    b.HasIndex("ClientId");

                    b.HasIndex("ContractId");

                    b.HasIndex("EventId");

                    b.HasIndex("ForOperatorTripId");

                    b.HasIndex("JetCardId")
                        .HasFilter("\"JetCardId\" IS NOT NULL");

                    b.HasIndex("ManagementId")
                        .HasFilter("\"ManagementId\" IS NOT NULL");

                    b.HasIndex("PassOnAtUtc");

                    b.HasIndex("PassedOnById");

                    b.HasIndex("PostedUtc")
                        .HasFilter("\"WeatherCause\" IS NOT NULL");

                    b.HasIndex("RoadshowId");

                    b.HasIndex("SubcharterId");

                    b.HasIndex("TakenUtc")
                        .HasFilter("\"TakenUtc\" IS NOT NULL");

                    b.HasIndex("ClientCancelsAtUtc", "Status");

                    b.HasIndex("CompanyId", "Status");

                    b.HasIndex("Status", "RegionId");

                    b.ToTable("Trips");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TripHappening", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AnswerByUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Choice")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DefaultChoice")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("Judged")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<double>("Loyalty")
                        .HasColumnType("REAL");

                    b.Property<int>("Minutes")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OfferIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("OfferLegsJson")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("OfferPrice")
                        .HasColumnType("TEXT");

                    b.Property<string>("Outcome")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("PostedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResolvedBy")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ResolvedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AnswerByUtc");

                    b.HasIndex("TripId");

                    b.HasIndex("Choice", "Judged");

                    b.ToTable("TripHappenings");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalFboId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalIcao")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalStandJson")
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("CompletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FlightNumber")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("HoldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsOccupied")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OfpAlternateIcao")
                        .HasColumnType("TEXT");

                    b.Property<string>("OfpDetailsJson")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("OfpGeneratedUtc")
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

                    b.Property<string>("TailCabinJson")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WindowEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("WindowStartUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FlightLogId");

                    b.HasIndex("TripId");

                    b.ToTable("TripLegs");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TripReliefPilot", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CrewMemberId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Seat")
                        .HasColumnType("INTEGER");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("CrewMemberId");

                    b.HasIndex("TripId", "Seat")
                        .IsUnique();

                    b.ToTable("TripReliefPilots");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TypeMarket", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("AskingShiftPoints")
                        .HasColumnType("REAL");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DriftedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Pressure")
                        .HasColumnType("REAL");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TypeName")
                        .IsUnique();

                    b.ToTable("TypeMarkets");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.UndercutPlay", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("DecidesUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DiscountPercent")
                        .HasColumnType("REAL");

                    b.Property<decimal>("Fee")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("HonourUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MarketPrice")
                        .HasColumnType("TEXT");

                    b.Property<double>("OddsPercent")
                        .HasColumnType("REAL");

                    b.Property<decimal>("OfferedPrice")
                        .HasColumnType("TEXT");

                    b.Property<Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OperatorPrice")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ResolvedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Round")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Summary")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("SweetenUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClientId", "CreatedUtc");

                    b.HasIndex("OperatorId", "ResolvedUtc");

                    b.HasIndex("CompanyId", "Status", "DecidesUtc");

                    b.ToTable("UndercutPlays");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.WorldRollMark", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("RolledThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("Kind")
                        .IsUnique();

                    b.ToTable("WorldRollMarks");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.WorldSecretRow", b =>
                {
                    b.Property<int>("Id")
                        .HasColumnType("INTEGER");

                    b.Property<long>("Seed")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.ToTable("WorldSecrets");
                });

            modelBuilder.Entity("BelveRo.Core.Events.EventSlot", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Day")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.HasIndex("AirportIcao", "Day");

                    b.ToTable("EventSlots");
                });

            modelBuilder.Entity("BelveRo.Core.ModelScans.ModelSubmission", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("AccountId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AppVersion")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<bool>("ByAdmin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClaimedTypeName")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("CompanyName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DecidedTypeName")
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("Decision")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Designator")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("DuplicateOfId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModelKey")
                        .IsRequired()
                        .HasMaxLength(800)
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("PackageKey")
                        .HasMaxLength(520)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReviewNote")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("ReviewedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("ReviewedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScanJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<bool>("Spam")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("TitleKey")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ModelKey");

                    b.HasIndex("TitleKey");

                    b.HasIndex("AccountId", "CreatedUtc");

                    b.HasIndex("CompanyId", "CreatedUtc");

                    b.HasIndex("Status", "CreatedUtc");

                    b.ToTable("ModelSubmissions");
                });

            modelBuilder.Entity("BelveRo.Core.ModelScans.SimModelAlias", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("By")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<bool>("CountsAsSimModel")
                        .HasColumnType("INTEGER");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ModelName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<bool>("NotType")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Note")
                        .HasMaxLength(1000)
                        .HasColumnType("TEXT");

                    b.Property<string>("RemovedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RemovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Sim")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SubmissionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(256)
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasMaxLength(800)
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("By", "Value");

                    b.ToTable("SimModelAliases");
                });

            modelBuilder.Entity("BelveRo.Core.ModelScans.TypeAddition", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CostsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DraftJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("Engines")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Live")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ModelName")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Powerplant")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("RemovedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RemovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Sim")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SubmissionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeRating")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TypeName");

                    b.ToTable("TypeAdditions");
                });

            modelBuilder.Entity("BelveRo.Core.ModelScans.TypeFigureFill", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Field")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("Mark")
                        .IsRequired()
                        .HasMaxLength(300)
                        .HasColumnType("TEXT");

                    b.Property<string>("RemovedBy")
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RemovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<Guid?>("SubmissionId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Value")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    b.HasIndex("TypeName");

                    b.ToTable("TypeFigureFills");
                });

            modelBuilder.Entity("BelveRo.Core.News.WeeklyReport", b =>
                {
                    b.Property<string>("Week")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("AtUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FleetsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SectionsJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Title")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.HasKey("Week");

                    b.HasIndex("AtUtc");

                    b.ToTable("WeeklyReports");
                });

            modelBuilder.Entity("BelveRo.Core.Weather.AirportDisruption", b =>
                {
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<bool>("AirlineAirport")
                        .HasColumnType("INTEGER");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Cause")
                        .IsRequired()
                        .HasMaxLength(40)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ExpectedEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Headline")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("LastSeenUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Metar")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<string>("NotamId")
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RippleUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RippleUntilUtc");

                    b.HasIndex("AirportIcao", "EndedUtc");

                    b.ToTable("AirportDisruptions");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
                {
                    b.HasOne("BelveRo.Core.Domain.AircraftType", "Type")
                        .WithMany()
                        .HasForeignKey("AircraftTypeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    b.HasOne("BelveRo.Core.Domain.Company", null)
                        .WithMany("Fleet")
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Type");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientHistory", b =>
                {
                    b.HasOne("BelveRo.Core.Domain.Client", null)
                        .WithMany()
                        .HasForeignKey("ClientId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("BelveRo.Core.Domain.ClientProject", b =>
                {
                    b.HasOne("BelveRo.Core.Domain.Client", null)
                        .WithMany()
                        .HasForeignKey("ClientId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
                {
                    b.HasOne("BelveRo.Core.Domain.Operator", null)
                        .WithMany("Fleet")
                        .HasForeignKey("OperatorId")
                        .OnDelete(DeleteBehavior.Cascade)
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
                        .OnDelete(DeleteBehavior.Cascade)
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
