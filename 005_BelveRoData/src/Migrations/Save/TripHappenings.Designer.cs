/*
 * Builds, through EF Core's ModelBuilder, the complete model of the save database as it stands
 * once the TripHappenings table exists, mapping each CLR property to a SQLite column type and
 * declaring keys, plain and filtered unique indexes, table names and the few relationships. The
 * method works in two passes. The first gives every entity its scalar properties, key, indexes and
 * table. The second attaches foreign keys and navigations to entities already configured. EF Core
 * treats this model as the database shape after this migration runs, so it must agree with the
 * tables the migration actually creates.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    public partial class TripHappenings : Migration
    {
        /// <summary>
        /// EF Core calls this, not game code, to obtain the model the save database has once this
        /// migration is applied. Every entity is named by its full type name as a string, and every
        /// property by name and CLR type. The model therefore stands on its own and does not follow
        /// later changes to the domain classes. Editing a line here changes only what EF Core
        /// believes the schema to be; the tables themselves stay as they are.
        /// </summary>
        protected override void BuildTargetModel(Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder.HasAnnotation("ProductVersion", "10.0.13");

            // The column mappings seen on Aircraft repeat in every entity below. Guid and DateTime
            // become TEXT, bool and int become INTEGER, double becomes REAL, and decimal becomes
            // TEXT. This is because SQLite's only storage classes are NULL, INTEGER, REAL, TEXT
            // and BLOB. Each aircraft row belongs to exactly one Company through the required
            // CompanyId relationship declared in the relationship pass at the end of the method.
            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
                {
                    // ValueGeneratedOnAdd means EF Core supplies the Guid when the entity is
                    // added, so callers normally leave Id unset. The value is written as text, so
                    // hand-written SQL must compare Id with a string, not with a blob.
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("AircraftTypeId")
                        .HasColumnType("TEXT");

                    // Hours and percentages are REAL, an 8-byte binary floating-point value, so
                    // repeated additions can drift. For example, adding 0.1 ten times gives
                    // 0.9999999999999999, not exactly 1. Money columns avoid this by using
                    // decimal.
                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    // Booleans are stored as 0 or 1 in an INTEGER column, so a hand-written filter
                    // reads CleanWhenDue = 1 rather than comparing with true.
                    b.Property<bool>("CleanWhenDue")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionPercent")
                        .HasColumnType("REAL");

                    // Dates are written as text in a year-first layout, so sorting or
                    // range-filtering the text follows time order. No offset or DateTimeKind is
                    // stored. The Utc suffix in the name is the only thing marking the value as
                    // UTC, so every writer must convert to UTC before saving.
                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Cycles")
                        .HasColumnType("INTEGER");

                    // A null DeletedUtc marks a live row, and a set value marks a soft-deleted
                    // one. The two filtered unique indexes below skip soft-deleted rows, so
                    // setting this column frees the aircraft's registration for reuse. Soft
                    // deletion is only an update, so it never triggers the cascade delete from
                    // Company.
                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeliveryDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ExecutiveLayout")
                        .HasColumnType("INTEGER");

                    b.Property<int>("FlightsSinceClean")
                        .HasColumnType("INTEGER");

                    // A nullable number keeps NULL apart from 0.0, so the column can hold no value
                    // at all. Readers must test for null before doing arithmetic with the fuel
                    // amount.
                    b.Property<double?>("FuelOnBoardGal")
                        .HasColumnType("REAL");

                    // HasMaxLength is recorded in the model, but SQLite does not enforce a length
                    // on TEXT, so a longer string still saves. The limit holds only where
                    // something checks it before saving. ICAO airport codes have four letters, so
                    // 8 leaves room.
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

                    // IsRequired becomes NOT NULL, so saving an aircraft with no LocationIcao
                    // fails at the database. Properties without it, such as FuelOrderAirportIcao,
                    // accept null. Under #nullable disable every string has the same C# type, so
                    // only IsRequired shows which columns reject null.
                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    // Decimals are stored as text to keep every digit exact, and EF Core reads
                    // them back as decimal. In hand-written SQL, however, the TEXT column compares
                    // as text. For example, '9.5' sorts after '10.25' because the character '9' is
                    // greater than '1'.
                    b.Property<decimal>("MaintenanceReserve")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("RentOutCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("RentOutHourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("RentalEarned")
                        .HasColumnType("TEXT");

                    // RentedFromAircraftId links a rented copy to another Aircraft row, but no
                    // relationship is declared for it, so the database does not check that the
                    // referenced aircraft exists. Whether it is null decides which of the two
                    // filtered unique indexes below covers the row.
                    b.Property<System.Guid?>("RentedFromAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double>("RentedOutHours")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("RentedOutSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RentedOutTo")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("RentedOutUntilUtc")
                        .HasColumnType("TEXT");

                    // Tenure is a required string of at most 32 characters. SQLite's default
                    // BINARY collation compares such strings case-sensitively, so readers must
                    // match the exact spelling that was written.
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

                    // Only Id forms the primary key. Registration is unique only through the
                    // filtered index below, not through the key.
                    b.HasKey("Id");

                    // Plain indexes on AircraftTypeId and CompanyId let the foreign-key lookups,
                    // and the cascade delete from Company, find the matching aircraft without
                    // scanning the table.
                    b.HasIndex("AircraftTypeId");

                    b.HasIndex("CompanyId");

                    // Registration is unique only among live, owned rows, because the filter drops
                    // soft-deleted rows and rented copies. Example: aircraft A with registration
                    // ABC1 is live. A second owned live row with ABC1 is rejected, but a rented
                    // copy with RentedFromAircraftId set to A's Id may carry ABC1. Once A gets a
                    // DeletedUtc, a new owned aircraft may take ABC1. The filter is raw SQLite
                    // text, so column names are double-quoted.
                    b.HasIndex("Registration")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NULL");

                    // At most one live rented copy may point at any given source aircraft, because
                    // this index is unique over RentedFromAircraftId among rows with no
                    // DeletedUtc. Example: a live copy pointing at A exists, so adding a second
                    // live copy pointing at A fails with a constraint error until the first copy
                    // is soft-deleted. Rows with a null RentedFromAircraftId are filtered out and
                    // never collide here.
                    b.HasIndex("RentedFromAircraftId")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL AND \"RentedFromAircraftId\" IS NOT NULL");

                    // Maps the entity to the Aircraft table. The null second argument means no
                    // schema is named; SQLite has no separate schemas to choose from.
                    b.ToTable("Aircraft", (string)null);
                });

            // AircraftListing rows describe aircraft offered for sale, with price, hours,
            // condition, location and expiry. TypeName and Seller are stored as text rather than
            // as references to AircraftTypes or another table. A listing therefore keeps its
            // wording even if an AircraftType row changes, and nothing in the schema keeps
            // TypeName in step with AircraftTypes.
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

                    // ExpiresUtc and ListedUtc are non-nullable DateTimes in NOT NULL columns, so
                    // every listing row stores both times.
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

                    // RentedByCompanyId is nullable and unindexed, so finding the listings tied to
                    // one company reads the whole table.
                    b.Property<System.Guid?>("RentedByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Seller")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("SoldToOperatorUtc")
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

                    // The TypeName index is not unique, so many listings may share a type name. It
                    // serves lookups and sorting by type name.
                    b.HasIndex("TypeName");

                    b.ToTable("AircraftListings", (string)null);
                });

            // AircraftOption rows record an item installed on an aircraft, with owning company,
            // install time, price paid and an optional next fee time. AircraftId is a plain column
            // with no declared relationship, so deleting an aircraft does not remove its option
            // rows.
            modelBuilder.Entity("BelveRo.Core.Domain.AircraftOption", b =>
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

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("InstalledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Item")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // NextFeeUtc is nullable, so an option row can have no further fee time at
                    // all. PricePaid is exact decimal text like the other money columns.
                    b.Property<System.DateTime?>("NextFeeUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PricePaid")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Each aircraft may hold one live row per Item, because the unique index
                    // covers the pair and skips soft-deleted rows. Example: adding a second live
                    // row with the same AircraftId and Item fails. After the first row gets a
                    // DeletedUtc, the same item may be added again as a new row. Comparison is
                    // exact, so a different letter case counts as a different item.
                    b.HasIndex("AircraftId", "Item")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL");

                    b.ToTable("AircraftOptions", (string)null);
                });

            // AircraftRental rows connect a renting company and an aircraft to an operator
            // aircraft and an optional listing, with rates, deposit, payments and dates. None of
            // its Guid columns has a declared relationship, so the schema keeps no check that they
            // point at existing rows.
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

                    // DamagePoints is a REAL. DailyRate, Deposit, HourlyRate and Paid are decimals
                    // stored as text, so only DamagePoints is subject to floating-point rounding.
                    b.Property<double>("DamagePoints")
                        .HasColumnType("REAL");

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

                    b.Property<System.Guid?>("ListingId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OperatorAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("OwnerAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("OwnerCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Paid")
                        .HasColumnType("TEXT");

                    // PaidThroughUtc and StartedUtc are required. EndedUtc and RecalledUtc are
                    // nullable and stored independently, so the schema allows either to be set
                    // without the other.
                    b.Property<System.DateTime>("PaidThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("RecalledUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // AircraftId and OwnerAircraftId each have their own index, so rentals can be
                    // found from either aircraft without a scan. OperatorAircraftId, OperatorId
                    // and CompanyId have none.
                    b.HasIndex("AircraftId");

                    b.HasIndex("OwnerAircraftId");

                    b.ToTable("AircraftRentals", (string)null);
                });

            // AircraftType holds per-type reference figures for seating, cabin size, range,
            // runway, speed and fuel, most of them nullable so a type may lack a value. Aircraft
            // rows point here through AircraftTypeId, with a Restrict delete rule declared in the
            // relationship pass.
            modelBuilder.Entity("BelveRo.Core.Domain.AircraftType", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Nullable doubles such as the cabin sizes are stored as SQL NULL, not as 0.
                    // An AVG taken in SQL therefore skips types without a figure rather than
                    // counting them as zero.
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

                    // Icao, InProduction, JetCardName, Notes, ReferenceModel, SourceType and
                    // Sources are required text with no declared length, so each row needs a value
                    // for all of them and SQLite accepts any size.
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

                    // JetCardPriceMillionsUsd and JetCardRatePerHour are nullable decimals. A
                    // missing value is stored as NULL, and a present value keeps exact digits as
                    // text.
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

                    // StandUpCabin is a nullable bool, so the column has three states: 1, 0 and
                    // NULL. A filter on StandUpCabin = 0 leaves out types with no value.
                    b.Property<bool?>("StandUpCabin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TakeoffBasis")
                        .HasColumnType("TEXT");

                    b.Property<double?>("TakeoffFt")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The Icao index is not unique, so several types may share one ICAO
                    // designator.
                    b.HasIndex("Icao");

                    // JetCardName is unique across all rows, soft-deleted ones included, because
                    // this index has no filter. A type marked deleted still reserves its name, and
                    // inserting another type with that name fails.
                    b.HasIndex("JetCardName")
                        .IsUnique();

                    b.ToTable("AircraftTypes", (string)null);
                });

            // Checkride rows track a booked rating test for a company, with status, attempts, fee,
            // optional school and aircraft, and an optional passed flight log. Only the primary
            // key is indexed, so every lookup by CompanyId, Status or Rating reads the whole
            // table.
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

                    // Attempts is an INTEGER counter with no range set in the schema. Status and
                    // Rating are required strings of up to 32 characters, while AirportIcao,
                    // SchoolId and SchoolName have no length limit and may be null.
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

                    // PassedFlightLogId is a nullable Guid with no declared relationship, so it
                    // can be set without any FlightLogs row being checked.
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

            // Client rows hold a client's name, group, home and current airports, preferred class,
            // region and yearly trip counters. Trips refer to clients through the optional
            // relationship declared at the end. Contracts and client relations carry plain
            // ClientId columns that the database does not check.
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

                    // GROUP is an SQL keyword, so hand-written SQL must quote this column as
                    // "Group". EF Core quotes it by itself.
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

                    b.Property<System.DateTime?>("LookingUntilUtc")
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

                    // UsualOperatorId is nullable and has no declared relationship, so it may name
                    // an Operators row that does not exist. The schema does not check it.
                    b.Property<System.Guid?>("UsualOperatorId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("WinBackUntilUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The RegionId index supports finding clients by region. RegionId is a text id
                    // also stored in MarketRegions, Contracts, Crew and Operators, but it is never
                    // declared as a foreign key.
                    b.HasIndex("RegionId");

                    b.ToTable("Clients", (string)null);
                });

            // ClientRelation rows hold one company's standing with one client: loyalty, trips
            // flown, bad trips in a row, a dormant flag and an optional collected card with its
            // words.
            modelBuilder.Entity("BelveRo.Core.Domain.ClientRelation", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("BadTripsInARow")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("CardCollectedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CardWords")
                        .HasColumnType("TEXT");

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

                    // A separate ClientId index exists because both composite indexes lead with
                    // CompanyId, and an index led by another column cannot serve a filter on
                    // ClientId alone.
                    b.HasIndex("ClientId");

                    // A company may hold one relation row per client. Because this index has no
                    // DeletedUtc filter, a soft-deleted relation still occupies its pair. Creating
                    // a fresh relation for the same company and client then fails until the old
                    // row is removed or reused.
                    b.HasIndex("CompanyId", "ClientId")
                        .IsUnique();

                    // The (CompanyId, Loyalty) index returns one company's relations already
                    // ordered by Loyalty. A query for a company's highest or lowest loyalty
                    // clients can therefore read a range of the index instead of sorting.
                    b.HasIndex("CompanyId", "Loyalty");

                    b.ToTable("ClientRelations", (string)null);
                });

            // Company rows hold a company's name, home base, optional airline code and telephony
            // callsign, pilot location and arrival, reputation figures, and finance, overdraft and
            // loan-default markers. Aircraft attach to a company through the Fleet collection with
            // cascade delete.
            modelBuilder.Entity("BelveRo.Core.Domain.Company", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ActiveAircraftId is a nullable Guid with no declared relationship. The
                    // schema does not stop it from naming an aircraft that belongs to another
                    // company or has been soft-deleted.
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

                    // OverdraftInterestAccrued is exact decimal text. PilotReputation and the four
                    // Reputation columns are REAL, so they are subject to floating-point rounding.
                    b.Property<decimal>("OverdraftInterestAccrued")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("PilotArrivesUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PilotLocationIcao")
                        .HasColumnType("TEXT");

                    b.Property<double>("PilotReputation")
                        .HasColumnType("REAL");

                    b.Property<bool>("RankingsHidden")
                        .HasColumnType("INTEGER");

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

                    // AirlineCode is unique only among live companies that have a code. The filter
                    // skips null codes and soft-deleted rows, so many companies may have no code,
                    // and a deleted company's code may be taken again. Example: if a live company
                    // holds X1, a second live company with X1 fails, but a company with a null
                    // code never collides. HasDatabaseName replaces EF Core's default name
                    // IX_Companies_AirlineCode.
                    b.HasIndex("AirlineCode")
                        .IsUnique()
                        .HasDatabaseName("IX_Companies_ActiveAirlineCode")
                        .HasFilter("\"AirlineCode\" IS NOT NULL AND \"DeletedUtc\" IS NULL");

                    b.ToTable("Companies", (string)null);
                });

            // Contract rows describe repeating work for a client: route, passenger range, minimum
            // class, prices, bidding and offer times, weeks and occurrences, and counters for
            // flown, late, missed, cancelled and waived flights. Individual flights live in
            // ContractOccurrences, which link back through ContractId without a declared
            // relationship.
            modelBuilder.Entity("BelveRo.Core.Domain.Contract", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("AwardedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BidClosesUtc")
                        .HasColumnType("TEXT");

                    // CancelledCount and the other counters are plain INTEGER columns. Nothing in
                    // the schema ties them to the number of ContractOccurrences rows with a
                    // matching status.
                    b.Property<int>("CancelledCount")
                        .HasColumnType("INTEGER");

                    b.Property<string>("ClientCompany")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientGroup")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<int>("ComfortRated")
                        .HasColumnType("INTEGER");

                    b.Property<double>("ComfortTotal")
                        .HasColumnType("REAL");

                    b.Property<System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ContractKey")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DestinationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("EndNote")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("EndsUtc")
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

                    b.Property<System.DateTime?>("OfferExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("OfferPrice")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("OfferedToCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OriginIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    // PatternJson, like every Json-named column in this model, is plain TEXT.
                    // SQLite does not check that it holds valid JSON, so readers must handle
                    // malformed or null text.
                    b.Property<string>("PatternJson")
                        .HasColumnType("TEXT");

                    b.Property<int>("PaxMax")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PaxMin")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("PostedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("RenewalDecidedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("RenewalNote")
                        .HasColumnType("TEXT");

                    // RenewalOfContractId and RenewedByContractId point between contracts but have
                    // no declared relationship. The schema does not keep the two sides matching or
                    // check that either contract exists.
                    b.Property<System.Guid?>("RenewalOfContractId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("RenewedByContractId")
                        .HasColumnType("TEXT");

                    b.Property<string>("SoftRequirements")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("StartsUtc")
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

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("WaivedCount")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Weeks")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ClientId");

                    b.HasIndex("CompanyId");

                    // ContractKey is unique across all rows with no filter, so even a soft-deleted
                    // contract keeps its key reserved. Saving another contract with a key already
                    // used fails with a constraint error.
                    b.HasIndex("ContractKey")
                        .IsUnique();

                    // The (Status, RegionId) index serves filters on status, or on status and
                    // region together. A filter on RegionId alone cannot use it, because RegionId
                    // is the second column.
                    b.HasIndex("Status", "RegionId");

                    b.ToTable("Contracts", (string)null);
                });

            // ContractBid rows are bids on one contract, each with price, reputation, score,
            // player flag and Won flag. ContractId is indexed but not declared as a foreign key,
            // so deleting a contract leaves its bids in place.
            modelBuilder.Entity("BelveRo.Core.Domain.ContractBid", b =>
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

                    b.Property<System.Guid>("ContractId")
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

                    // Score and Reputation are REAL, while Price is decimal text. Ordering bids by
                    // Price in hand-written SQL therefore sorts text, not numbers.
                    b.Property<double>("Score")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Won")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("ContractId");

                    b.ToTable("ContractBids", (string)null);
                });

            // ContractOccurrence rows are the single flights of a contract, each with a sequence
            // number, route, departure time, block hours, price, market price, penalty, status and
            // an optional TripId.
            modelBuilder.Entity("BelveRo.Core.Domain.ContractOccurrence", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // BlockHours and DistanceNm are REAL. Price, MarketPrice and Penalty are exact
                    // decimal text, so an aggregate over both kinds mixes binary and decimal
                    // values.
                    b.Property<double>("BlockHours")
                        .HasColumnType("REAL");

                    b.Property<System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DepartsUtc")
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

                    b.Property<System.DateTime?>("SettledUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    // The (ContractId, Sequence) index is not unique, so the schema allows two
                    // occurrences of one contract to share a sequence number. The index lets a
                    // contract's occurrences be read in sequence order.
                    b.HasIndex("ContractId", "Sequence");

                    b.ToTable("ContractOccurrences", (string)null);
                });

            // CrewDutyPeriod rows record one span of duty for a crew member, with kind, flight
            // hours, minutes over limit and an optional trip.
            modelBuilder.Entity("BelveRo.Core.Domain.CrewDutyPeriod", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CrewMemberId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("EndUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("FlightHours")
                        .HasColumnType("REAL");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("OverLimitMinutes")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The (CrewMemberId, EndUtc) index lets a query fetch one crew member's
                    // periods ordered by end time, such as the latest period or those ending after
                    // a cutoff, without touching other members' rows.
                    b.HasIndex("CrewMemberId", "EndUtc");

                    // The table is named CrewDuties rather than after the entity, so hand-written
                    // SQL must use that name.
                    b.ToTable("CrewDuties", (string)null);
                });

            // CrewLeg rows hold the plan and progress of one leg flown by hired crew. They cover
            // planned report, block, takeoff and landing times, planned fuel and burn, captain and
            // optional first officer, phase, recorded ride and landing figures, and a text Log.
            modelBuilder.Entity("BelveRo.Core.Domain.CrewLeg", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AlternateIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double>("AlternateNm")
                        .HasColumnType("REAL");

                    b.Property<string>("ArrivalIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Bounces")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid>("CaptainId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("CruiseKtas")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("DistanceNm")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("DivertedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DoneUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("FirstOfficerId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double?>("FuelBlockOutGal")
                        .HasColumnType("REAL");

                    b.Property<bool>("GustyAtDeparture")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("LandingUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Log")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("NextMomentUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("OverspeedSeconds")
                        .HasColumnType("REAL");

                    b.Property<string>("Phase")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Planned times are non-nullable, while actual ones such as BlockOutUtc,
                    // TakeoffUtc and LandingUtc are nullable. A leg can therefore carry its whole
                    // plan while its actual times are still NULL.
                    b.Property<System.DateTime>("PlannedBlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("PlannedBlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("PlannedBurnGal")
                        .HasColumnType("REAL");

                    b.Property<double>("PlannedFuelGal")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("PlannedLandingUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("PlannedReportUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("PlannedTakeoffUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ReportedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("RideLateralRmsG")
                        .HasColumnType("REAL");

                    b.Property<double?>("RideVerticalRmsG")
                        .HasColumnType("REAL");

                    // Seed is a long held in an INTEGER column. SQLite integers are 64-bit, so
                    // every long value round-trips unchanged.
                    b.Property<long>("Seed")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<double>("SteepBankSeconds")
                        .HasColumnType("REAL");

                    b.Property<bool>("StormAtDeparture")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("TakeoffUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double?>("TouchdownFpm")
                        .HasColumnType("REAL");

                    // TripId and TripLegId are required Guids, but neither is declared as a
                    // foreign key. A crew leg can therefore remain after the trip or trip leg it
                    // names is deleted.
                    b.Property<System.Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TripLegId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("WeatherHeldSinceUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Separate indexes on CaptainId and FirstOfficerId let a crew member's legs be
                    // found in either seat. A query covering both seats needs two lookups combined
                    // with OR or UNION.
                    b.HasIndex("CaptainId");

                    b.HasIndex("FirstOfficerId");

                    // With NextMomentUtc indexed, a condition such as NextMomentUtc <= some time
                    // reads only the due range. Rows holding NULL are left out by that condition,
                    // because a comparison with NULL is never true.
                    b.HasIndex("NextMomentUtc");

                    b.HasIndex("TripId");

                    b.ToTable("CrewLegs", (string)null);
                });

            // CrewMember rows describe crew with contract kind, pay terms, skill scores as
            // integers, total hours, home and current airports, region, role and status. CompanyId
            // is nullable, so a crew member need not belong to any company.
            modelBuilder.Entity("BelveRo.Core.Domain.CrewMember", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ArrivesUtc")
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

                    b.Property<int>("Handling")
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

                    b.Property<System.DateTime?>("NightsAwayFromUtc")
                        .HasColumnType("TEXT");

                    // Ratings is one required text column of up to 400 characters, so any list of
                    // ratings must be packed into and split from a single string.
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

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The (Status, RegionId) index serves queries for crew with a given status, or
                    // a given status within one region.
                    b.HasIndex("Status", "RegionId");

                    // The table is named Crew, not after the entity, so hand-written SQL must use
                    // that name.
                    b.ToTable("Crew", (string)null);
                });

            // EmptyLegOffer rows offer a flight of an aircraft at a discount, with route,
            // departure, block hours, prices, status, check and close times and an optional trip.
            // Only the primary key is indexed, so queries by CompanyId, AircraftId or Status scan
            // the table. FromIcao and ToIcao are required but carry no length limit, unlike most
            // ICAO columns.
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

                    // DiscountPercent, FullPrice and Price are all decimals stored as text. The
                    // schema does not check that Price agrees with FullPrice and DiscountPercent.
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

            // FboArrivalDay rows count arrivals at one FBO on one calendar day, split into Npc and
            // Players counts.
            modelBuilder.Entity("BelveRo.Core.Domain.FboArrivalDay", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // Day is a DateOnly stored as TEXT holding a date without a time, so equality
                    // against a DateOnly value needs no time trimming.
                    b.Property<System.DateOnly>("Day")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("Npc")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Players")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The lone Day index serves queries across all FBOs for a day or a date range.
                    // The (FboId, Day) index cannot serve those, because FboId comes first.
                    b.HasIndex("Day");

                    // There is exactly one row per FBO and day, soft-deleted rows included since
                    // there is no filter. A second insert for the same pair fails, so recording
                    // another arrival means updating the existing row, or inserting only when none
                    // exists.
                    b.HasIndex("FboId", "Day")
                        .IsUnique();

                    b.ToTable("FboArrivalDays", (string)null);
                });

            // FlightLog rows hold the measured result of one flight. They cover times, fuel at
            // each stage, touchdown and attitude extremes, overspeed and steep-flight seconds,
            // cabin service and spill flags, penalty and credit figures with their words, crash
            // and synthetic flags, and the result applied to the game. TripLegs reach logs through
            // the optional FlightLog relationship declared at the end.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightLog", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftTypeName")
                        .HasColumnType("TEXT");

                    // AppliedResultJson is free text with no JSON check, and it is stored
                    // separately from AppliedUtc. The schema allows one to be set without the
                    // other.
                    b.Property<string>("AppliedResultJson")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("AppliedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalIcao")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BlockOutUtc")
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

                    b.Property<System.Guid?>("CaptainId")
                        .HasColumnType("TEXT");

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

                    b.Property<System.DateTime?>("LandingUtc")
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

                    // Outcome and Purpose are required strings of up to 32 characters, so every
                    // log must carry both. Most measurements above are nullable doubles, keeping a
                    // reading of 0 apart from no reading at all.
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

                    b.Property<System.DateTime?>("SharedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("SimAircraftTitle")
                        .HasColumnType("TEXT");

                    b.Property<double>("SteepBankSeconds")
                        .HasColumnType("REAL");

                    b.Property<double>("SteepPitchSeconds")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("TakeoffUtc")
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

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("VoidReason")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // RecordingFile has a plain, non-unique index, so logs can be found by
                    // recording file name, and several logs may name the same file.
                    b.HasIndex("RecordingFile");

                    // ShareId is unique, but SQLite treats NULLs as distinct in a unique index.
                    // Any number of logs may therefore have no ShareId, while two logs can never
                    // hold the same non-null value.
                    b.HasIndex("ShareId")
                        .IsUnique();

                    b.ToTable("FlightLogs", (string)null);
                });

            // FlightRecordingData holds one binary recording per flight session, and its key is
            // SessionId itself. Storing a second recording for the same session collides on the
            // primary key, so the existing row must be replaced instead. There is no UpdatedUtc or
            // DeletedUtc, so removal means a real delete.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightRecordingData", b =>
                {
                    b.Property<System.Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // Data is a required BLOB mapped to a byte array. EF Core reads and writes it
                    // whole, so loading a row holds the full recording in memory.
                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<System.DateTime>("UploadedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId");

                    // The table is named FlightRecordings, not after the entity.
                    b.ToTable("FlightRecordings", (string)null);
                });

            // FlightSession rows follow one flight from opening to finish. They hold the last
            // known position, altitude, speed and heading; times of the last report, sample and
            // point; counters; links to log, leg and trip; settlement fields; and recording flags.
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

                    // LastSequence is a long in a 64-bit INTEGER column. PositionCount is an int,
                    // so it is bounded by int range on the .NET side.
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

                    // SettlementPenalty and SettlementRevenue are nullable decimals, so a session
                    // stores NULL rather than 0 until a value is written.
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

                    // The (CompanyId, ClientFlightId) index is not unique. The schema lets one
                    // company hold several sessions with the same ClientFlightId, so finding an
                    // existing session is a lookup, not a constraint.
                    b.HasIndex("CompanyId", "ClientFlightId");

                    // The (Status, FinishedUtc) index serves queries for sessions of one status
                    // filtered or ordered by finish time. In ascending order, rows with a null
                    // FinishedUtc come first within each status, since SQLite sorts NULL before
                    // other values.
                    b.HasIndex("Status", "FinishedUtc");

                    b.ToTable("FlightSessions", (string)null);
                });

            // FlightTraceData holds one binary trace per session, keyed by SessionId like
            // FlightRecordingData, with SampleCount stored beside the blob. Nothing in the schema
            // checks that SampleCount matches the blob's content.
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

                    // The table is named FlightTraces, not after the entity.
                    b.ToTable("FlightTraces", (string)null);
                });

            // FlightTrackPoint rows are single position reports of a session: position, altitude,
            // ground speed, heading, phase, an on-ground flag, the wall-clock time of the point
            // and the time it was received. There is no soft-delete column.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightTrackPoint", b =>
                {
                    // A long key with ValueGeneratedOnAdd is assigned by SQLite on insert, so
                    // callers leave Id unset.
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

                    // ReceivedUtc and WallUtc are separate required times, so a point's own time
                    // and its arrival time can differ. Ordering by one does not imply ordering by
                    // the other.
                    b.Property<System.DateTime>("ReceivedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("WallUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The (SessionId, WallUtc) index returns one session's points in wall-clock
                    // order straight from the index. It is not unique, so two points with the same
                    // time may coexist.
                    b.HasIndex("SessionId", "WallUtc");

                    b.ToTable("FlightTrackPoints", (string)null);
                });

            // HangarRental rows keep one aircraft in a hangar at an airport, with monthly rent,
            // next payment time and start and end times. AircraftId is indexed but is not a
            // declared foreign key.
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

                    // NextPayUtc is required, so every rental row stores a next payment time
                    // whether or not EndedUtc is set.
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

            // LedgerEntry rows are money movements of one company, each with a decimal Amount, a
            // category, a description of up to 200 characters, an occurrence time and optional
            // links to a trip or flight log.
            modelBuilder.Entity("BelveRo.Core.Domain.LedgerEntry", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Amount is decimal text. A hand-written SQL SUM over it converts each text
                    // value to a number and can lose decimal exactness, so exact totals come from
                    // reading the values into .NET decimals.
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

                    // The (CompanyId, OccurredUtc) index lets one company's entries be read in
                    // time order, or over a date range, from the index. TripId and FlightLogId
                    // have no index, so finding the entries of one trip scans the table.
                    b.HasIndex("CompanyId", "OccurredUtc");

                    b.ToTable("LedgerEntries", (string)null);
                });

            // LegService rows are services booked for one leg at one airport, with kind, optional
            // catering and champagne, cost, the amount the client pays and an optional charge
            // time.
            modelBuilder.Entity("BelveRo.Core.Domain.LegService", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.DateTime?>("ChargedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("ClientPays")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Cost")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // TripId is indexed, so all services of a trip load without a scan.
                    b.HasIndex("TripId");

                    // The (LegId, Kind) index is unique with no DeletedUtc filter. A leg therefore
                    // holds at most one service of each Kind, and even a soft-deleted service
                    // blocks adding the same kind again as a new row.
                    b.HasIndex("LegId", "Kind")
                        .IsUnique();

                    b.ToTable("LegServices", (string)null);
                });

            // Loan rows hold a company loan with principal, balance, annual rate, monthly and
            // final payments, deposit, payment counters, status and due dates, optionally tied to
            // an aircraft. Only the primary key is indexed, so finding a company's loans or the
            // loans due reads the whole table.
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

                    // PeriodDays, TermMonths, PaymentsMade and MissedInARow are ints with no range
                    // set in the schema. NextDueUtc is required on every row, while ClosedUtc is
                    // nullable.
                    b.Property<int>("PeriodDays")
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

            // MaintenanceWork rows record maintenance on one aircraft at an airport, with
            // condition before and after, cost, start and done times and a description. The
            // registration is stored as text alongside the AircraftId.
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

                    // FromCash and FromReserve are separate decimals beside Cost. The schema does
                    // not check that they add up to Cost.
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

            // MarketEvent rows record per-region counts of items posted, taken and removed at a
            // creation time. Unlike most entities, it has no UpdatedUtc or DeletedUtc column.
            modelBuilder.Entity("BelveRo.Core.Domain.MarketEvent", b =>
                {
                    // The long key is assigned by SQLite on insert, so callers leave Id unset.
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

                    // The CreatedUtc index serves reads and deletes filtered by creation time
                    // without scanning all rows.
                    b.HasIndex("CreatedUtc");

                    b.ToTable("MarketEvents", (string)null);
                });

            // MarketRegion rows hold one region's demand, served and unserved job figures,
            // turned-away count, company count and hold, advance and settle times.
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

                    b.Property<double>("NpcTurnedAway")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("OperatorsSettledUtc")
                        .HasColumnType("TEXT");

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

                    // RegionId is unique with no filter, so each region id has exactly one row,
                    // soft-deleted or not. Other tables store the same id as text without a
                    // foreign key.
                    b.HasIndex("RegionId")
                        .IsUnique();

                    b.ToTable("MarketRegions", (string)null);
                });

            // MarketSnapshot rows record market-wide counts at TakenUtc, with per-class figures
            // packed into the required ClassesJson text. The table has no soft-delete columns.
            modelBuilder.Entity("BelveRo.Core.Domain.MarketSnapshot", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<int>("OpenGigs")
                        .HasColumnType("INTEGER");

                    b.Property<int>("OpenMarket")
                        .HasColumnType("INTEGER");

                    b.Property<int>("Regions")
                        .HasColumnType("INTEGER");

                    b.Property<int>("SeededRegions")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("TakenUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Target")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // The TakenUtc index returns snapshots in time order, so the latest snapshot
                    // is the last entry of that index.
                    b.HasIndex("TakenUtc");

                    b.ToTable("MarketSnapshots", (string)null);
                });

            // NewsItem rows are headlines with optional detail, kind, tone, weight and scope,
            // optionally tied to a company, region or airport, with an AtUtc time and an optional
            // UntilUtc. The long key is assigned by SQLite on insert.
            modelBuilder.Entity("BelveRo.Core.Domain.NewsItem", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("AtUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CompanyId")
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

                    // Key is required and indexed, but not unique. The schema allows several items
                    // with one key, so any one-item-per-key rule must be kept by whatever writes
                    // them.
                    b.Property<string>("Key")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(64)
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

                    b.Property<System.DateTime?>("UntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Weight")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("AtUtc");

                    b.HasIndex("CompanyId");

                    b.HasIndex("Key");

                    // The (Scope, RegionId) index serves queries for items of one scope, or of one
                    // scope within a region. Items with a null RegionId sit together at the start
                    // of each scope's range.
                    b.HasIndex("Scope", "RegionId");

                    b.ToTable("NewsItems", (string)null);
                });

            // Operator rows hold an operator's name, home airport, region, cash, health and
            // struggling counters, base FBO figures, booking window and rolling-window revenue,
            // costs, jobs and block hours. Its aircraft live in OperatorAircraft, attached through
            // the Fleet collection with cascade delete.
            modelBuilder.Entity("BelveRo.Core.Domain.Operator", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BaseCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("BaseFboId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<double>("BaseGallonsPerDay")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("BaseReviewUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("BaseScore")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime?>("BasedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BookedThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BooksFromUtc")
                        .HasColumnType("TEXT");

                    // Cash is exact decimal text. DaysInRed and StrugglingDays are ints with no
                    // range set in the schema.
                    b.Property<decimal>("Cash")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("DaysInRed")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("FoldedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("FoundedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Health")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("LastTradeUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("StrugglingDays")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("UpdatedUtc")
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

                    b.Property<System.DateTime?>("WindowUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // HomeIcao and RegionId have their own indexes for finding operators by
                    // airport or by region.
                    b.HasIndex("HomeIcao");

                    b.HasIndex("RegionId");

                    b.ToTable("Operators", (string)null);
                });

            // OperatorAircraft rows are aircraft of an operator, with type name, registration,
            // location, airframe hours, monthly charge and an optional renting company.
            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MonthlyCharge")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("RentCheaperFromUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("RentedByCompanyId")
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

                    // OperatorId is indexed and serves as the foreign key of the required Operator
                    // relationship declared at the end.
                    b.HasIndex("OperatorId");

                    b.ToTable("OperatorAircraft", (string)null);
                });

            // OwnedFbo rows hold an FBO a company owns at an airport: amenities as flags and
            // counts, staffing, upkeep, price adjustment, purchase price, accrued income and
            // visits, and payment, settlement and sale times.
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

                    b.Property<bool>("Concierge")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("ConferenceRoom")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    // CrewCars, CsrHours, LineCrew, LineCrewFrom, Lounge and Upkeep are ints with
                    // no range set in the schema.
                    b.Property<int>("CrewCars")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("CrewLounge")
                        .HasColumnType("INTEGER");

                    b.Property<int>("CsrHours")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("Customs")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<int>("LineCrew")
                        .HasColumnType("INTEGER");

                    b.Property<int>("LineCrewFrom")
                        .HasColumnType("INTEGER");

                    b.Property<System.DateTime?>("LineCrewReadyUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Lounge")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("MonthlyCost")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("NextPayUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OfferingsSet")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("OpenedNew")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("PriceAdjust")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PurchasePrice")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ScoresChangedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ScoresFrom")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("SettledThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("SoldUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Upkeep")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Only AirportIcao is indexed. FboId is required but neither indexed nor
                    // unique, so the schema allows two owned rows for the same FBO.
                    b.HasIndex("AirportIcao");

                    b.ToTable("OwnedFbos", (string)null);
                });

            // PilotRating rows list the ratings a company holds, each with a code, a source and an
            // earned time.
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

                    // The (CompanyId, Code) index is unique with no filter, so a company holds
                    // each code once. A soft-deleted rating still blocks the same code from being
                    // added as a new row.
                    b.HasIndex("CompanyId", "Code")
                        .IsUnique();

                    b.ToTable("PilotRatings", (string)null);
                });

            // ReputationEvent rows record one change of reputation: delta and resulting value,
            // optional loyalty delta and result, optional group, a reason of up to 200 characters
            // and an optional trip.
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

                    // After and Delta are stored independently. The schema does not check that
                    // After equals the earlier value plus Delta.
                    b.Property<double>("Delta")
                        .HasColumnType("REAL");

                    b.Property<string>("Group")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double?>("LoyaltyAfter")
                        .HasColumnType("REAL");

                    b.Property<double?>("LoyaltyDelta")
                        .HasColumnType("REAL");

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

                    // Only OccurredUtc is indexed, so reading one company's events in time order
                    // walks this index and tests CompanyId row by row.
                    b.HasIndex("OccurredUtc");

                    b.ToTable("ReputationEvents", (string)null);
                });

            // Squawk rows are defects raised on an aircraft, with severity, title, system,
            // category, cause and tier, repair hours, days and parts share, growth rate, deferral
            // and fix times, limits, payment and an optional flight log.
            modelBuilder.Entity("BelveRo.Core.Domain.Squawk", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("AircraftId")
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

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("ConditionAtRaise")
                        .HasColumnType("REAL");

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

                    b.Property<bool>("FlownBeyondLimit")
                        .HasColumnType("INTEGER");

                    // GrowsPercentPer10Hours and HoursOpen are REAL. PaidByCompanyId is a nullable
                    // Guid with no declared relationship.
                    b.Property<double>("GrowsPercentPer10Hours")
                        .HasColumnType("REAL");

                    b.Property<double>("HoursOpen")
                        .HasColumnType("REAL");

                    // LIMIT is an SQL keyword, so hand-written SQL must quote this column as
                    // "Limit".
                    b.Property<string>("Limit")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("PaidByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("PartsPercent")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("RaisedUtc")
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

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // AircraftId is indexed, so all defects of an aircraft are found without a
                    // scan. CompanyId is not indexed.
                    b.HasIndex("AircraftId");

                    b.ToTable("Squawks", (string)null);
                });

            // TenderBid rows carry the same bid columns as ContractBid but belong to a trip
            // through TripId instead of a contract. TripId is indexed but not declared as a
            // foreign key.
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

            // Trip rows describe one charter job from posting to settlement: route, passengers,
            // window, price parts, bidding and tender fields, assigned crew and aircraft, event
            // and peak details, weather and disruption notes, and outcome. A trip owns its
            // TripLegs through the Legs collection and may point at a Client.
            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("AcceptedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ArrivedLate")
                        .HasColumnType("INTEGER");

                    // BaseAmount, Fees, EventFees, PeakSurcharge, LongRangeSurcharge,
                    // StandbyAmount, RepositionCoverAmount, ReputationBonusAmount,
                    // UpgradeBonusAmount, PenaltyAmount, Price and Revenue are separate decimal
                    // columns. The schema ties none of them to another, so any total must be
                    // worked out outside the database.
                    b.Property<decimal>("BaseAmount")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("BidClosesUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("BookedAircraftId")
                        .HasColumnType("TEXT");

                    // Briefing, OriginIcao, DestinationIcao, SoftRequirements and WeatherLog are
                    // required text with no length limit, so every trip row needs a value for
                    // each.
                    b.Property<string>("Briefing")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CaptainId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientCompany")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientFromIcao")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientGroup")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    // ClientName is required even though ClientId is optional. A trip therefore
                    // names its client as text whether or not it links to a Client row.
                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ClientReturnUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientToIcao")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ContinuedAfterDiversion")
                        .HasColumnType("INTEGER");

                    b.Property<System.Guid?>("ContractId")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("CopilotId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("DatedBy")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeadlineUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    // DemandPercent and MarketPercent are nullable decimals here, while
                    // MarketRegions stores DemandPercent as REAL. Copying a value between the two
                    // converts between binary and decimal forms.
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

                    b.Property<string>("DisruptionNote")
                        .HasColumnType("TEXT");

                    b.Property<double>("DistanceNm")
                        .HasColumnType("REAL");

                    b.Property<string>("DivertedAtIcao")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("EarliestDepartureUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("EmptyLegOfferId")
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

                    b.Property<bool>("IsWorkingFlight")
                        .HasColumnType("INTEGER");

                    // ItineraryJson and RequestResultsJson are nullable text with no JSON check.
                    b.Property<string>("ItineraryJson")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("LongRangeSurcharge")
                        .HasColumnType("TEXT");

                    b.Property<decimal?>("MarketPercent")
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

                    b.Property<string>("RequestResultsJson")
                        .HasColumnType("TEXT");

                    // ReturnOfTripId points at another trip but has no declared relationship, so
                    // the schema does not check that the trip exists.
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

                    b.Property<double?>("WifiCoveredPercent")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    // Indexes on ClientId, ContractId and Status support lookups by client, by
                    // contract and by status. Each is a single-column index, so a filter combining
                    // Status with another column narrows only on Status through the index.
                    b.HasIndex("ClientId");

                    b.HasIndex("ContractId");

                    b.HasIndex("Status");

                    b.ToTable("Trips", (string)null);
                });

            // TripHappening rows hold one in-flight event on a trip leg. Each row has its kind,
            // route, client name, a deadline, the chosen answer, the minutes and loyalty it
            // carries, outcome text and who resolved it and when. It is tied to Trips and TripLegs
            // only by plain TripId and LegId columns with no declared relationship.
            modelBuilder.Entity("BelveRo.Core.Domain.TripHappening", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // AnswerByUtc is a non-nullable DateTime, so every happening stores a deadline
                    // when it is saved.
                    b.Property<System.DateTime>("AnswerByUtc")
                        .HasColumnType("TEXT");

                    // Choice is nullable text of up to 32 characters, so a happening with no
                    // answer yet stores NULL here. The schema does not require Choice before
                    // ResolvedUtc or ResolvedBy is set.
                    b.Property<string>("Choice")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    // CompanyId is required but unindexed, so listing one company's happenings
                    // scans the table unless the query first narrows by TripId.
                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    // FromIcao and ToIcao are required text of at most 8 characters. They live on
                    // the happening itself, so showing them needs no join, and nothing in the
                    // schema keeps them equal to the leg's airports.
                    b.Property<string>("FromIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    // Judged is a non-null boolean stored as 0 or 1, so every row is either judged
                    // or not, with no third state.
                    b.Property<bool>("Judged")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // LegId is a required Guid with neither an index nor a relationship. Finding
                    // the happenings of one leg scans the table unless TripId narrows it first.
                    b.Property<System.Guid>("LegId")
                        .HasColumnType("TEXT");

                    // Loyalty is a non-null REAL and Minutes a non-null INTEGER. A new entity
                    // saved without setting them stores 0 and 0.0, the .NET defaults, not NULL.
                    b.Property<double>("Loyalty")
                        .HasColumnType("REAL");

                    b.Property<int>("Minutes")
                        .HasColumnType("INTEGER");

                    // Outcome allows up to 400 characters and may be null. ResolvedBy and
                    // ResolvedUtc are both nullable and stored independently, since the schema
                    // does not require them to be set together.
                    b.Property<string>("Outcome")
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("PostedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ResolvedBy")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("ResolvedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ToIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The AnswerByUtc index lets a query take all happenings whose deadline is at
                    // or before a given time as one index range, earliest first, instead of
                    // scanning every row. Because the column is NOT NULL, every row has a place in
                    // that order.
                    b.HasIndex("AnswerByUtc");

                    // The TripId index serves loading all happenings of one trip without a scan.
                    b.HasIndex("TripId");

                    // Maps the entity to the TripHappenings table, whose rows the other tables
                    // reach only through the plain TripId and LegId values described above.
                    b.ToTable("TripHappenings", (string)null);
                });

            // TripLeg rows are single legs of a trip: airports, sequence, optional stop number,
            // status, occupancy flag, window and hold times, optional aircraft and flight log,
            // flight number, arrival FBO and flight-plan fields.
            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<System.Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalFboId")
                        .HasMaxLength(64)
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

                    b.Property<System.DateTime?>("HoldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsOccupied")
                        .HasColumnType("INTEGER");

                    b.Property<string>("OfpAlternateIcao")
                        .HasColumnType("TEXT");

                    // OfpDetailsJson and TailCabinJson are plain text with no JSON check.
                    // OfpPlannedBlockMinutes and OfpPlannedRampFuelLb are nullable doubles.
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

                    // Sequence is an int with no unique index, so the schema allows two legs of a
                    // trip to share a sequence number. Ordering legs by Sequence stays correct
                    // only while writers keep the numbers distinct.
                    b.Property<int>("Sequence")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // Stop is a nullable int, so a leg may carry no stop number at all.
                    b.Property<int?>("Stop")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TailCabinJson")
                        .HasColumnType("TEXT");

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

                    // FlightLogId is indexed and serves as the foreign key of the optional
                    // FlightLog relationship declared at the end.
                    b.HasIndex("FlightLogId");

                    // TripId is indexed and serves as the key of the required Trip relationship
                    // with cascade delete.
                    b.HasIndex("TripId");

                    b.ToTable("TripLegs", (string)null);
                });

            // TypeMarket rows hold one market row per aircraft type name, with pressure, asking
            // shift points and drift time.
            modelBuilder.Entity("BelveRo.Core.Domain.TypeMarket", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("AskingShiftPoints")
                        .HasColumnType("REAL");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("DriftedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Pressure")
                        .HasColumnType("REAL");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // TypeName is unique with no filter, so each name has one row even after soft
                    // deletion. It is text, not a link to AircraftTypes.
                    b.HasIndex("TypeName")
                        .IsUnique();

                    b.ToTable("TypeMarkets", (string)null);
                });

            // EventSlot lives in the Events namespace. Each row ties a company, a trip, an event
            // id of up to 200 characters, an airport, an FBO and a DateOnly day stored as TEXT.
            modelBuilder.Entity("BelveRo.Core.Events.EventSlot", b =>
                {
                    b.Property<System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateOnly>("Day")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<string>("FboId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<System.Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    // The (AirportIcao, Day) index serves finding the slots at an airport on a day
                    // or across a date range. It is not unique, so the schema sets no limit on how
                    // many slots share an airport and day.
                    b.HasIndex("AirportIcao", "Day");

                    b.ToTable("EventSlots", (string)null);
                });

            // AirportDisruption lives in the Weather namespace. Each row records a disruption at
            // an airport, with kind, cause, headline, METAR text, start, expected and actual end,
            // last seen time and ripple time.
            modelBuilder.Entity("BelveRo.Core.Weather.AirportDisruption", b =>
                {
                    b.Property<System.Guid>("Id")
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

                    b.Property<System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("ExpectedEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Headline")
                        .IsRequired()
                        .HasMaxLength(160)
                        .HasColumnType("TEXT");

                    b.Property<string>("Kind")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("LastSeenUtc")
                        .HasColumnType("TEXT");

                    // Metar holds up to 512 characters of report text. As with every length limit
                    // here, SQLite does not enforce it.
                    b.Property<string>("Metar")
                        .IsRequired()
                        .HasMaxLength(512)
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime?>("RippleUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // RippleUntilUtc is nullable and indexed, so queries on that time avoid a
                    // scan, and a comparison condition leaves NULL rows out.
                    b.HasIndex("RippleUntilUtc");

                    // The (AirportIcao, EndedUtc) index lets a query find an airport's disruptions
                    // with EndedUtc IS NULL directly in the index, since SQLite can seek on IS
                    // NULL.
                    b.HasIndex("AirportIcao", "EndedUtc");

                    b.ToTable("AirportDisruptions", (string)null);
                });

            // The relationship pass starts here. It comes after every entity is configured, so
            // each HasOne names an entity and a foreign-key column already set up above. Only
            // Aircraft, OperatorAircraft, Trip and TripLeg get relationships. Every other Guid
            // column that names a row elsewhere is a plain column the database does not check.
            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
                {
                    // Every aircraft must have a type. Restrict stops the deletion of an
                    // AircraftType that any Aircraft row still refers to, rather than removing or
                    // orphaning those aircraft. The Type navigation lets an aircraft load its
                    // type.
                    b.HasOne("BelveRo.Core.Domain.AircraftType", "Type")
                        .WithMany()
                        .HasForeignKey("AircraftTypeId")
                        .OnDelete(DeleteBehavior.Restrict)
                        .IsRequired();

                    // Each aircraft belongs to one Company through CompanyId and appears in the
                    // company's Fleet collection. With Cascade, deleting a Company row through EF
                    // Core also deletes its aircraft rows. Soft-deleting a company only sets its
                    // DeletedUtc and leaves the aircraft untouched.
                    b.HasOne("BelveRo.Core.Domain.Company", null)
                        .WithMany("Fleet")
                        .HasForeignKey("CompanyId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Binds the Type property on Aircraft to the relationship above, so Include on
                    // Type loads the type row with the aircraft.
                    b.Navigation("Type");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
                {
                    // Operator aircraft belong to one Operator and are deleted with it. Operator
                    // has its own Fleet collection, separate from Company's Fleet.
                    b.HasOne("BelveRo.Core.Domain.Operator", null)
                        .WithMany("Fleet")
                        .HasForeignKey("OperatorId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
                {
                    // ClientId on Trip is optional, so trips may exist without a client. No delete
                    // behaviour is written, so EF Core's default for an optional relationship
                    // applies: when a Client is deleted, trips loaded in the same context get
                    // their ClientId cleared, and the database takes no action of its own.
                    b.HasOne("BelveRo.Core.Domain.Client", "Client")
                        .WithMany()
                        .HasForeignKey("ClientId");

                    b.Navigation("Client");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
                {
                    // A trip leg may point at one FlightLog. The link is optional, and because it
                    // uses WithMany, several legs may name the same log.
                    b.HasOne("BelveRo.Core.Domain.FlightLog", "FlightLog")
                        .WithMany()
                        .HasForeignKey("FlightLogId");

                    // Each leg belongs to exactly one Trip and appears in Trip.Legs, and deleting
                    // a Trip row through EF Core deletes its legs. TripHappenings, CrewLegs,
                    // LegServices and other rows that only carry a TripId are not part of this
                    // cascade.
                    b.HasOne("BelveRo.Core.Domain.Trip", null)
                        .WithMany("Legs")
                        .HasForeignKey("TripId")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();

                    // Binds TripLeg.FlightLog to the optional relationship above, so the log can
                    // be loaded with Include.
                    b.Navigation("FlightLog");
                });

            // Declares Company.Fleet as the collection side of the Aircraft-to-Company
            // relationship.
            modelBuilder.Entity("BelveRo.Core.Domain.Company", b =>
                {
                    b.Navigation("Fleet");
                });

            // Declares Operator.Fleet as the collection side of the OperatorAircraft relationship.
            modelBuilder.Entity("BelveRo.Core.Domain.Operator", b =>
                {
                    b.Navigation("Fleet");
                });

            // Declares Trip.Legs as the collection side of the TripLeg relationship, the only
            // navigation path from a trip to related rows in this model. Happenings, services and
            // crew legs are reached by querying their TripId instead.
            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
                {
                    b.Navigation("Legs");
                });
#pragma warning restore 612, 618
        }
    }
}
