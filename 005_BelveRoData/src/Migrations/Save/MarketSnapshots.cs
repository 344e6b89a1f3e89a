/*
 * Adds the MarketSnapshots table to the save database and records the full entity model as it
 * stands afterwards. Up creates the table and a non-unique index on TakenUtc. Down drops the
 * table, which removes the index with it and discards every snapshot row. BuildTargetModel never
 * touches the database: it rebuilds, in memory, every entity, key, index and relationship that
 * SaveDbContext maps once this step has run. EF Core applies this migration only for the context
 * named in its DbContext attribute, and only after every migration whose identifier sorts before
 * its own.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.Save
{
    /// <summary>
    /// DbContext binds the migration to SaveDbContext, so a migration run for any other context
    /// never picks it up. Migration supplies the identifier EF records once Up has succeeded, and
    /// the sort order of these identifiers is the order in which EF applies migrations. If the
    /// identifier changed after a database had applied it, EF would treat the migration as new and
    /// run Up again, and creating a table that already exists fails.
    /// </summary>
    [DbContext(typeof(global::BelveRo.Data.SaveDbContext))]
    [Migration("20261028181210_MarketSnapshots")]
    public class MarketSnapshots : global::Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Every column is NOT NULL, so an insert must carry all eleven values and none falls
            // back to a default. The types follow EF Core's SQLite mapping: the Guid key and the
            // DateTime stamp become TEXT, the span in hours becomes REAL and every count becomes
            // INTEGER. The database never parses ClassesJson; to it the column is plain TEXT, so a
            // snapshot with no per-class figures must still write some text rather than null.
            migrationBuilder.CreateTable(
                name: "MarketSnapshots",
                columns: table => new
                {
                    Id = table.Column<global::System.Guid>(type: "TEXT", nullable: false),
                    TakenUtc = table.Column<global::System.DateTime>(type: "TEXT", nullable: false),
                    Hours = table.Column<double>(type: "REAL", nullable: false),
                    Regions = table.Column<int>(type: "INTEGER", nullable: false),
                    SeededRegions = table.Column<int>(type: "INTEGER", nullable: false),
                    Target = table.Column<int>(type: "INTEGER", nullable: false),
                    OpenMarket = table.Column<int>(type: "INTEGER", nullable: false),
                    OpenGigs = table.Column<int>(type: "INTEGER", nullable: false),
                    GigsPosted = table.Column<int>(type: "INTEGER", nullable: false),
                    GigsExpired = table.Column<int>(type: "INTEGER", nullable: false),
                    ClassesJson = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone and the column has no database default. The value comes
                    // from EF, because the target model below marks Id ValueGeneratedOnAdd, so a
                    // new Guid is supplied when a snapshot is added. Two snapshots taken at the
                    // same instant still get distinct keys.
                    table.PrimaryKey("PK_MarketSnapshots", x => x.Id);
                });

            // Non-unique index on TakenUtc, so reading snapshots in time order or within a time
            // range can seek instead of scanning the table. Because it is not unique, two
            // snapshots with the same TakenUtc are both accepted. The same index appears as
            // HasIndex on the MarketSnapshot entity in the target model below, and the two must
            // stay in step.
            migrationBuilder.CreateIndex(
                name: "IX_MarketSnapshots_TakenUtc",
                table: "MarketSnapshots",
                column: "TakenUtc");
        }

        /// <inheritdoc />
        protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Undoes Up by dropping the whole table. SQLite removes the TakenUtc index along with
            // it, so no separate DropIndex call is needed. Every stored snapshot is lost, and
            // running Up again afterwards gives an empty table, not the old rows.
            migrationBuilder.DropTable(
                name: "MarketSnapshots");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(global::Microsoft.EntityFrameworkCore.ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.13");

            // Each entity is named by its full type name as a string. Entities appear in name
            // order, and within each the key comes first and the other properties follow in name
            // order, so the block says nothing about member order in the class. Aircraft holds a
            // required AircraftTypeId and CompanyId, both bound to real foreign keys in the
            // relationship section at the end. It also holds wear, fuel and maintenance state for
            // one airframe.
            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
                {
                    // Guid keys throughout this model are stored as TEXT. ValueGeneratedOnAdd
                    // tells EF to supply a new Guid itself when the row is added, so calling code
                    // need not assign one; the database plays no part in choosing it.
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Foreign key to AircraftType. It is required and uses Restrict on delete, as
                    // set in the relationship near the end. The index declared further down serves
                    // listing every aircraft of one type.
                    b.Property<global::System.Guid>("AircraftTypeId")
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // Stored as REAL with no range check in the schema, so any bound on the
                    // percentage is kept only by the code that writes it.
                    b.Property<double>("ConditionPercent")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Cycles")
                        .HasColumnType("INTEGER");

                    // Nullable soft-delete stamp: null means the row is live. The unique
                    // Registration index further down filters on exactly this column, so setting a
                    // time here frees the registration for reuse. Setting it is an update, not a
                    // delete, so it never triggers the cascade from Company.
                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeliveryDueUtc")
                        .HasColumnType("TEXT");

                    // Nullable double, so a row can hold no fuel figure at all, which the database
                    // keeps apart from a value of 0. FuelOrderGal further down is not nullable and
                    // always holds a number.
                    b.Property<double?>("FuelOnBoardGal")
                        .HasColumnType("REAL");

                    // SQLite does not enforce maximum lengths on TEXT columns; they are part of
                    // the model, so a longer value is stored unless code checks it first. Neither
                    // the airport nor the FBO id of a fuel order is required, so either may be
                    // null while FuelOrderGal still holds a number.
                    b.Property<string>("FuelOrderAirportIcao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("FuelOrderFboId")
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<double>("FuelOrderGal")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("InFlightSinceUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("InMaintenanceUntilUtc")
                        .HasColumnType("TEXT");

                    // Each maintenance level is kept as a pair: a non-nullable hour reading and a
                    // nullable time, as in LastEngineHours and LastEngineUtc. The database lets a
                    // row hold a reading with no matching time, so code must not assume both
                    // halves of a pair were set together.
                    b.Property<double>("LastEngineHours")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("LastEngineUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("LastMajorHours")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("LastMajorUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("LastMinorHours")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("LastMinorUtc")
                        .HasColumnType("TEXT");

                    // IsRequired makes the column NOT NULL, so saving an aircraft whose location
                    // is null fails in the database. The 8-character cap is model metadata only.
                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    // Money is decimal, which EF Core's SQLite provider stores as TEXT, so the
                    // exact decimal value survives a round trip instead of being squeezed into a
                    // REAL.
                    b.Property<decimal>("MaintenanceReserve")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    // Required text up to 32 characters. The database accepts any string here, so
                    // the set of allowed values is kept by the code that writes it, not by the
                    // schema.
                    b.Property<string>("Tenure")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("WearCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("YearBuilt")
                        .HasColumnType("INTEGER");

                    // Key on Id alone. The three indexes that follow serve lookups by type,
                    // lookups by company, and the live-registration rule.
                    b.HasKey("Id");

                    b.HasIndex("AircraftTypeId");

                    b.HasIndex("CompanyId");

                    // Unique only among live rows, because the filter limits the index to rows
                    // whose DeletedUtc is null. For example, once aircraft A with registration X
                    // is soft-deleted, a new aircraft B may take X, but a second live aircraft
                    // with X is rejected by the database. The quoted column name in the filter
                    // must match the real column, so DeletedUtc cannot be renamed without changing
                    // this filter as well.
                    b.HasIndex("Registration")
                        .IsUnique()
                        .HasFilter("\"DeletedUtc\" IS NULL");

                    b.ToTable("Aircraft");
                });

            // A listing stores its own registration, type name, hours, condition and build year as
            // plain columns, with no foreign key to Aircraft or AircraftType. Changing an aircraft
            // or type row therefore leaves existing listings as they were. Registration is not
            // unique here, so several listings may name the same registration, and
            // RentedByCompanyId is a nullable Guid with no relationship declared.
            modelBuilder.Entity("BelveRo.Core.Domain.AircraftListing", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("AirframeHours")
                        .HasColumnType("REAL");

                    b.Property<decimal>("AskingPrice")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionPercent")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Cycles")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("ListedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("RentedByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Seller")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("YearBuilt")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    // Only TypeName is indexed, which serves finding listings by type name.
                    // Filters on price, location or expiry are not backed by an index.
                    b.HasIndex("TypeName");

                    b.ToTable("AircraftListings");
                });

            // A rental holds rates and deposit as decimals and names the company, the aircraft,
            // the operator, the operator's aircraft and an optional listing by Guid columns only.
            // None of these ids is bound to a foreign key, so the database does not check that the
            // rows they name exist. StartedUtc and PaidThroughUtc are always set, while EndedUtc
            // is nullable.
            modelBuilder.Entity("BelveRo.Core.Domain.AircraftRental", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DailyRate")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Deposit")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("ListingId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OperatorAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("PaidThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index on AircraftId for finding the rentals of one aircraft. It is not
                    // unique, so one aircraft may have many rental rows over time.
                    b.HasIndex("AircraftId");

                    b.ToTable("AircraftRentals");
                });

            // Reference data for one aircraft type. Most performance and size figures are nullable
            // doubles or ints, so a type can be stored with any of them missing. The ICAO code,
            // JetCardName, InProduction, Notes, ReferenceModel, SourceType and Sources are
            // required text. Price and hourly rate are nullable decimals held as TEXT like other
            // money.
            modelBuilder.Entity("BelveRo.Core.Domain.AircraftType", b =>
                {
                    b.Property<global::System.Guid>("Id")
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

                    // Class is required text up to 32 characters. Other entities hold class values
                    // as their own text columns, such as PreferredClass on Client or MinClass on
                    // Trip, and no foreign key links them to this column.
                    b.Property<string>("Class")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("CruiseDiffVsJetCard")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("DeletedUtc")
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

                    // Nullable bool stored as INTEGER, so SQLite holds 1, 0 or null, and a missing
                    // answer stays distinct from false.
                    b.Property<bool?>("StandUpCabin")
                        .HasColumnType("INTEGER");

                    b.Property<string>("TakeoffBasis")
                        .HasColumnType("TEXT");

                    b.Property<double?>("TakeoffFt")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Icao is indexed but not unique, so several types may share one code.
                    // JetCardName below is unique, which makes it the one name that picks out a
                    // single type row. That unique index has no DeletedUtc filter, so a
                    // soft-deleted type still holds its name.
                    b.HasIndex("Icao");

                    b.HasIndex("JetCardName")
                        .IsUnique();

                    b.ToTable("AircraftTypes");
                });

            // A checkride has required Rating and Status text, a required CompanyId and a
            // BookedUtc time. AircraftId, PassedFlightLogId, the airport, heading, altitude and
            // the school fields are nullable. Only the key is indexed.
            modelBuilder.Entity("BelveRo.Core.Domain.Checkride", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .HasColumnType("TEXT");

                    b.Property<int?>("AltitudeFt")
                        .HasColumnType("INTEGER");

                    // Attempts is a non-nullable int, so it always holds a count. FeeUsd below is
                    // a decimal stored as TEXT.
                    b.Property<int>("Attempts")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("BookedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FeeUsd")
                        .HasColumnType("TEXT");

                    b.Property<int?>("HeadingDeg")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LastNote")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("PassedFlightLogId")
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

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Checkrides");
                });

            // Clients are indexed by RegionId only. Group, PreferredClass, Profile and ArchetypeId
            // are required text, while Company is optional. TripYear, TripsThisYear and
            // TripsPerYear are three separate numbers that the schema does not tie together, so
            // TripsThisYear stays in step with TripYear only if the code that writes them keeps it
            // so.
            modelBuilder.Entity("BelveRo.Core.Domain.Client", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("ArchetypeId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Company")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CurrentIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Group")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("LastTripUtc")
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

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RegionId");

                    b.ToTable("Clients");
                });

            // One row links a company to a client and holds loyalty, a count of bad trips in a
            // row, a dormant flag and an optional card. Neither CompanyId nor ClientId is bound to
            // a foreign key, so the database does not check that the company or client exists.
            modelBuilder.Entity("BelveRo.Core.Domain.ClientRelation", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<int>("BadTripsInARow")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("CardCollectedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("CardWords")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsDormant")
                        .HasColumnType("INTEGER");

                    b.Property<double>("Loyalty")
                        .HasColumnType("REAL");

                    b.Property<int>("TripsFlown")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("ClientId");

                    // Unique over the pair, so each company has at most one relation with a given
                    // client, and inserting a second row for the same pair fails. The index covers
                    // live and soft-deleted rows alike, so a relation with DeletedUtc set still
                    // blocks a new one for that pair. Because CompanyId leads, this index also
                    // serves fetching all relations of one company.
                    b.HasIndex("CompanyId", "ClientId")
                        .IsUnique();

                    // Composite index with Loyalty second, so one company's relations can be read
                    // in loyalty order, for example highest loyalty first, straight from the
                    // index. The separate ClientId index above serves lookups from the client
                    // side. The unique index cannot do that, since ClientId is its second column.
                    b.HasIndex("CompanyId", "Loyalty");

                    b.ToTable("ClientRelations");
                });

            // A company keeps reputation as four doubles, one per client group, plus
            // PilotReputation. It also has nullable stamps for finance checks, loan default,
            // reputation drift and pilot arrival. It is the principal for Aircraft through the
            // Fleet navigation declared at the end. No other entity's CompanyId column in this
            // model is bound to it by a foreign key.
            modelBuilder.Entity("BelveRo.Core.Domain.Company", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // ActiveAircraftId is a nullable Guid with no foreign key, so the database
                    // does not check that it names an aircraft of this company.
                    b.Property<global::System.Guid?>("ActiveAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirlineCode")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("FinanceCheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeBaseIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    // Bool stored as INTEGER 0 or 1. Being non-nullable, it always has a value.
                    b.Property<bool>("IsSandbox")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("LoanDefaultUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(100)
                        .HasColumnType("TEXT");

                    // Accrued overdraft interest is a decimal stored as TEXT and never null.
                    b.Property<decimal>("OverdraftInterestAccrued")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("PilotArrivesUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("PilotLocationIcao")
                        .HasColumnType("TEXT");

                    b.Property<double>("PilotReputation")
                        .HasColumnType("REAL");

                    b.Property<double>("ReputationCorporate")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("ReputationDriftedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("ReputationMedical")
                        .HasColumnType("REAL");

                    b.Property<double>("ReputationSports")
                        .HasColumnType("REAL");

                    b.Property<double>("ReputationVip")
                        .HasColumnType("REAL");

                    b.Property<string>("TelephonyCallsign")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Companies");
                });

            // Crew members live in a table named Crew. CompanyId is nullable, so a crew row can
            // exist with no company. Pay is held three ways, as DayRate, HourlyRate and
            // MonthlySalary, each a required decimal.
            modelBuilder.Entity("BelveRo.Core.Domain.CrewMember", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("AvailableUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Contract")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("DayRate")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Discipline")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("HiredUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("LastPaidDayUtc")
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

                    b.Property<global::System.DateTime?>("NextPayUtc")
                        .HasColumnType("TEXT");

                    // Ratings is one text field of up to 400 characters rather than a table of its
                    // own, so any list inside it is read and written as a whole string.
                    b.Property<string>("Ratings")
                        .IsRequired()
                        .HasMaxLength(400)
                        .HasColumnType("TEXT");

                    b.Property<string>("RegionId")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ReleasedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Service")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double>("TotalHours")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Composite index led by Status, so filtering by status alone, or by status
                    // and region together, can use it. Filtering by region alone cannot, since
                    // RegionId is the second column.
                    b.HasIndex("Status", "RegionId");

                    b.ToTable("Crew");
                });

            // An offer carries FullPrice, DiscountPercent and Price as separate decimals. The
            // schema stores all three and derives none from the others, so changing one leaves the
            // rest as they were. TripId and ClosedUtc are nullable, FromIcao and ToIcao are
            // required, and only the key is indexed.
            modelBuilder.Entity("BelveRo.Core.Domain.EmptyLegOffer", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double>("BlockHours")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("CheckedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ClosedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("DepartsUtc")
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

                    b.Property<global::System.DateTime>("PostedUtc")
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

                    b.Property<global::System.Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("EmptyLegOffers");
                });

            // Flight logs hold mostly measured values. Readings that may be missing, such as
            // touchdown G or fuel at each stage, are nullable doubles. Time counters for
            // overspeed, pauses and interruptions are non-nullable doubles in seconds. The
            // required text fields are DepartureIcao, Outcome and Purpose; ArrivalIcao may be
            // null.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightLog", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftTypeName")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("AppliedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalIcao")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("BlockInUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("CabinRateSeconds")
                        .HasColumnType("REAL");

                    // Nullable bool: 1, 0 or null in SQLite, so an unset flag is distinct from
                    // false. Crashed and IsSynthetic below are plain bools and always hold 0 or 1.
                    b.Property<bool?>("ColdStart")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("ConditionWear")
                        .HasColumnType("REAL");

                    b.Property<global::System.Guid?>("CopilotId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Crashed")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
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

                    b.Property<global::System.DateTime?>("LandingUtc")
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

                    b.Property<global::System.DateTime?>("TakeoffUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("TaxiOverSpeedSeconds")
                        .HasColumnType("REAL");

                    b.Property<double?>("TouchdownG")
                        .HasColumnType("REAL");

                    b.Property<double?>("TouchdownVerticalSpeedFpm")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("VoidReason")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index on RecordingFile for finding a log from its recording file name. It is
                    // not unique, and SQLite also indexes rows whose RecordingFile is null.
                    b.HasIndex("RecordingFile");

                    b.ToTable("FlightLogs");
                });

            // Holds one recording per session in the FlightRecordings table. The key is SessionId,
            // and because it is marked ValueGeneratedOnAdd, EF invents a fresh Guid whenever none
            // is set. The writer must therefore assign SessionId before adding the row to tie it
            // to its session. A second recording for the same session collides on the key.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightRecordingData", b =>
                {
                    b.Property<global::System.Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    // The whole recording sits in one required BLOB column, so loading the entity
                    // loads every byte of it. Queries that need only UploadedUtc or CompanyId can
                    // select those columns alone.
                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<global::System.DateTime>("UploadedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId");

                    b.ToTable("FlightRecordings");
                });

            // A flight session tracks one flight: last known position and speeds as nullable
            // doubles, a LastSequence counter, and review and settlement results as nullable text
            // and decimals. ClientFlightId and Purpose are required, and Status is required text
            // up to 32 characters.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightSession", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("AltitudeFt")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientFlightId")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("FinishedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("GroundSpeedKt")
                        .HasColumnType("REAL");

                    b.Property<double?>("HeadingDeg")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime?>("LastPointUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("LastReportUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("LastSampleUtc")
                        .HasColumnType("TEXT");

                    // long maps to SQLite's 64-bit INTEGER. The counter therefore has room well
                    // beyond the int limit of 2,147,483,647.
                    b.Property<long>("LastSequence")
                        .HasColumnType("INTEGER");

                    b.Property<double?>("Latitude")
                        .HasColumnType("REAL");

                    b.Property<global::System.Guid?>("LegId")
                        .HasColumnType("TEXT");

                    b.Property<string>("LegResult")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<double?>("LiveShare")
                        .HasColumnType("REAL");

                    b.Property<double?>("Longitude")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("OpenedUtc")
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

                    b.Property<global::System.DateTime?>("RecordingUploadedUtc")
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

                    b.Property<global::System.DateTime?>("ReviewedUtc")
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

                    // TrackJson is nullable TEXT with no maximum length, so a whole track can be
                    // stored in one value.
                    b.Property<string>("TrackJson")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Non-unique index on (CompanyId, ClientFlightId), so a session can be found
                    // from the id a client sent for one company. The database does not stop two
                    // sessions sharing that pair.
                    b.HasIndex("CompanyId", "ClientFlightId");

                    // Index on (Status, FinishedUtc) for queries that pick sessions of one status
                    // and order or bound them by finish time. Rows whose FinishedUtc is null are
                    // in the index too.
                    b.HasIndex("Status", "FinishedUtc");

                    b.ToTable("FlightSessions");
                });

            // Same layout as FlightRecordingData plus SampleCount: one required BLOB per SessionId
            // in FlightTraces. The same rule holds, so SessionId must be set before adding.
            // SampleCount is its own column, so the sample total can be read without loading the
            // BLOB, and it is only as accurate as the writer keeps it.
            modelBuilder.Entity("BelveRo.Core.Domain.FlightTraceData", b =>
                {
                    b.Property<global::System.Guid>("SessionId")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<byte[]>("Data")
                        .IsRequired()
                        .HasColumnType("BLOB");

                    b.Property<int>("SampleCount")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("UploadedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("SessionId");

                    b.ToTable("FlightTraces");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FlightTrackPoint", b =>
                {
                    // A long key stored as INTEGER with ValueGeneratedOnAdd. SQLite assigns the
                    // next row number on insert, and EF reads it back after saving, so new points
                    // need no key set in code.
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<double>("AltitudeFt")
                        .HasColumnType("REAL");

                    b.Property<global::System.Guid>("CompanyId")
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

                    // Each point has a required Phase and non-nullable position, speed and
                    // heading. ReceivedUtc and WallUtc are two separate times, and only WallUtc is
                    // indexed.
                    b.Property<string>("Phase")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("ReceivedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("SessionId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("WallUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Index led by SessionId, then WallUtc, so all points of one session come back
                    // in wall-clock order straight from the index. Queries by WallUtc alone cannot
                    // use it. It is not unique, so two points of one session may share a WallUtc.
                    b.HasIndex("SessionId", "WallUtc");

                    b.ToTable("FlightTrackPoints");
                });

            // A hangar rental names an aircraft and an airport, with a fixed MonthlyRent and a
            // NextPayUtc that is never null. EndedUtc is nullable. The AircraftId index serves
            // lookups by aircraft and allows several rentals for one aircraft.
            modelBuilder.Entity("BelveRo.Core.Domain.HangarRental", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("EndedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("MonthlyRent")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("NextPayUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.ToTable("HangarRentals");
                });

            // Ledger entries hold a decimal Amount as TEXT, a required Category and Description,
            // and an OccurredUtc time separate from CreatedUtc. FlightLogId and TripId are
            // nullable Guids that no foreign key checks.
            modelBuilder.Entity("BelveRo.Core.Domain.LedgerEntry", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Amount")
                        .HasColumnType("TEXT");

                    b.Property<string>("Category")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("OccurredUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Composite index on (CompanyId, OccurredUtc), so one company's entries can be
                    // read in time order or within a period without scanning other companies'
                    // rows.
                    b.HasIndex("CompanyId", "OccurredUtc");

                    b.ToTable("LedgerEntries");
                });

            // A loan stores Principal, Balance, Deposit, MonthlyPayment, FinalPayment and
            // AnnualRatePercent as decimals. PaymentsMade, MissedInARow, PeriodDays and TermMonths
            // are ints, and NextDueUtc is a required time. Each figure is its own column and none
            // is derived from another in the schema. AircraftId and ConditionAtStart are nullable,
            // and only the key is indexed.
            modelBuilder.Entity("BelveRo.Core.Domain.Loan", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("AnnualRatePercent")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Balance")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ClosedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double?>("ConditionAtStart")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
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

                    b.Property<global::System.DateTime>("NextDueUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("PaymentsMade")
                        .HasColumnType("INTEGER");

                    b.Property<int>("PeriodDays")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("Principal")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Status")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<int>("TermMonths")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("Loans");
                });

            // A maintenance record keeps Cost, FromCash and FromReserve as three decimals that the
            // schema does not relate. A cost of 10,000 stored with parts of 4,000 and 6,000 is
            // held as three numbers, and nothing in the database checks that the parts add up.
            // ConditionBefore and ConditionAfter are non-nullable doubles. The AircraftId index
            // serves listing work on one aircraft.
            modelBuilder.Entity("BelveRo.Core.Domain.MaintenanceWork", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<bool>("AtShop")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<double>("ConditionAfter")
                        .HasColumnType("REAL");

                    b.Property<double>("ConditionBefore")
                        .HasColumnType("REAL");

                    b.Property<decimal>("Cost")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("DoneUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FromCash")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("FromReserve")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("StartedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.ToTable("MaintenanceWorks");
                });

            // Market events use a long key that SQLite assigns on insert and record Posted, Taken
            // and Removed counts per RegionId. The CreatedUtc index serves reading events in time
            // order or within a window. The entity has no DeletedUtc, so rows leave only by a real
            // delete.
            modelBuilder.Entity("BelveRo.Core.Domain.MarketEvent", b =>
                {
                    b.Property<long>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("CreatedUtc")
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

            // One row per region. The unique RegionId index has no DeletedUtc filter, so a
            // soft-deleted region still holds its id and a new row for it is rejected. ServedJobs
            // and UnservedJobs are doubles, so they can hold fractional values, and
            // CompaniesHeldUntilUtc is the only nullable time besides DeletedUtc.
            modelBuilder.Entity("BelveRo.Core.Domain.MarketRegion", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("AdvancedUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Companies")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime?>("CompaniesHeldUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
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

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RegionId")
                        .IsUnique();

                    b.ToTable("MarketRegions");
                });

            // This entity must describe the table that Up creates, with the same eleven required
            // columns, the same types and the TakenUtc index. EF compares this model with the
            // current one when the next migration is added, so any mismatch would appear there as
            // a change to apply. Properties appear in name order after the key, not in the order
            // Up creates the columns.
            modelBuilder.Entity("BelveRo.Core.Domain.MarketSnapshot", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    // Required TEXT with no maximum length, so the JSON may grow with the number
                    // of classes it holds.
                    b.Property<string>("ClassesJson")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("GigsExpired")
                        .HasColumnType("INTEGER");

                    b.Property<int>("GigsPosted")
                        .HasColumnType("INTEGER");

                    // Hours is the only REAL column in the snapshot; every count beside it is an
                    // int.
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

                    b.Property<global::System.DateTime>("TakenUtc")
                        .HasColumnType("TEXT");

                    b.Property<int>("Target")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TakenUtc");

                    b.ToTable("MarketSnapshots");
                });

            // Operators are keyed by Guid and indexed by RegionId. Each owns OperatorAircraft rows
            // through the cascade relationship at the end, so deleting an operator row removes its
            // aircraft rows with it.
            modelBuilder.Entity("BelveRo.Core.Domain.Operator", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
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

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("RegionId");

                    b.ToTable("Operators");
                });

            // OperatorId is the required foreign key to Operator and is indexed. RentedByCompanyId
            // is a nullable Guid with no relationship. TypeName is text, not a link to
            // AircraftType.
            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("LocationIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<string>("Registration")
                        .IsRequired()
                        .HasMaxLength(12)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("RentedByCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<string>("TypeName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OperatorId");

                    b.ToTable("OperatorAircraft");
                });

            // An owned FBO keeps AccruedIncome as a decimal, AccruedVisits as a double and
            // SettledThroughUtc as a required time. SoldUtc is nullable and separate from
            // DeletedUtc. The index on AirportIcao is not unique, so several rows can share an
            // airport.
            modelBuilder.Entity("BelveRo.Core.Domain.OwnedFbo", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<decimal>("AccruedIncome")
                        .HasColumnType("TEXT");

                    b.Property<double>("AccruedVisits")
                        .HasColumnType("REAL");

                    b.Property<global::System.DateTime>("AcquiredUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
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

                    b.Property<global::System.DateTime>("NextPayUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("OpenedNew")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("PriceAdjust")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PurchasePrice")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("SettledThroughUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("SoldUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AirportIcao");

                    b.ToTable("OwnedFbos");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.PilotRating", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("Code")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("EarnedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Unique over (CompanyId, Code), soft-deleted rows included, so a company
                    // holds each rating code at most once. Inserting the same code again for that
                    // company fails, and an existing row has to be updated instead.
                    b.HasIndex("CompanyId", "Code")
                        .IsUnique();

                    b.ToTable("PilotRatings");
                });

            // Each event records Delta and the resulting After value as doubles, with optional
            // Group and TripId. Because After is stored, it need not be recomputed from earlier
            // events. The index is on OccurredUtc alone, not per company.
            modelBuilder.Entity("BelveRo.Core.Domain.ReputationEvent", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<double>("After")
                        .HasColumnType("REAL");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Delta")
                        .HasColumnType("REAL");

                    b.Property<string>("Group")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("OccurredUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Reason")
                        .IsRequired()
                        .HasMaxLength(200)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("OccurredUtc");

                    b.ToTable("ReputationEvents");
                });

            // Squawks record RepairDays and RepairHours as doubles, a required Severity and Title,
            // and nullable DeferUntilUtc and FixedUtc. The AircraftId index serves listing the
            // squawks of one aircraft.
            modelBuilder.Entity("BelveRo.Core.Domain.Squawk", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeferUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("FixedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("FlightLogId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("RaisedUtc")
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

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("AircraftId");

                    b.ToTable("Squawks");
                });

            // A bid belongs to a trip by TripId, which is indexed for reading all bids on one
            // trip. CompanyId and OperatorId are both nullable, and IsPlayer and Won are stored as
            // INTEGER 0 or 1. No constraint stops more than one bid on a trip having Won set.
            modelBuilder.Entity("BelveRo.Core.Domain.TenderBid", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftClass")
                        .IsRequired()
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("AircraftType")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("BidderName")
                        .IsRequired()
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsPlayer")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("OperatorId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("PlacedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Price")
                        .HasColumnType("TEXT");

                    b.Property<double>("Reputation")
                        .HasColumnType("REAL");

                    b.Property<double>("Score")
                        .HasColumnType("REAL");

                    b.Property<global::System.Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("Won")
                        .HasColumnType("INTEGER");

                    b.HasKey("Id");

                    b.HasIndex("TripId");

                    b.ToTable("TenderBids");
                });

            // The largest entity: a trip carries route, time windows, pricing parts, tender fields
            // and weather state. Pricing is split across many decimal columns stored as TEXT, and
            // the schema derives none of them from the others. ClientId is the only column bound
            // to a foreign key, declared at the end; CompanyId, OperatorId and the other ids are
            // plain nullable Guids.
            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("AcceptedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ArrivedLate")
                        .HasColumnType("INTEGER");

                    b.Property<decimal>("BaseAmount")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("BidClosesUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("BookedAircraftId")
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

                    b.Property<global::System.Guid?>("ClientId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ClientName")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<bool>("ContinuedAfterDiversion")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.Guid?>("CopilotId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeadlineUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    // DemandPercent here is a nullable decimal, while MarketRegion keeps its own
                    // DemandPercent as a double. They are separate columns of different types.
                    b.Property<decimal?>("DemandPercent")
                        .HasColumnType("TEXT");

                    b.Property<bool>("DepartedLate")
                        .HasColumnType("INTEGER");

                    b.Property<global::System.DateTime>("DepartureWindowEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("DepartureWindowStartUtc")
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

                    b.Property<global::System.Guid?>("EmptyLegOfferId")
                        .HasColumnType("TEXT");

                    b.Property<double>("EstimatedBlockHours")
                        .HasColumnType("REAL");

                    b.Property<string>("EventId")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventName")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventTier")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("ExpiresUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Fees")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("FirstBlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("HourlyRate")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsFerry")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsFreelance")
                        .HasColumnType("INTEGER");

                    b.Property<bool>("IsPremium")
                        .HasColumnType("INTEGER");

                    // ItineraryJson is nullable TEXT, so a trip may have no itinerary stored.
                    // WeatherLog and SoftRequirements further down are required and must hold
                    // text.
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

                    b.Property<global::System.Guid?>("OfferedToCompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("OperatorAircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorAircraftRegistration")
                        .HasColumnType("TEXT");

                    b.Property<string>("OperatorAircraftType")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("OperatorId")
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

                    b.Property<global::System.DateTime>("PostedUtc")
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

                    b.Property<global::System.Guid?>("ReturnOfTripId")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Revenue")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("SettledUtc")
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

                    b.Property<global::System.DateTime?>("TakenUtc")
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

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UpgradeBonusAmount")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("UpgradeBonusPercentPerClass")
                        .HasColumnType("TEXT");

                    b.Property<string>("WeatherCause")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("WeatherDelayUntilUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("WeatherDiversionWaived")
                        .HasColumnType("INTEGER");

                    b.Property<string>("WeatherLog")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The ClientId index backs the Client relationship and lookups of one client's
                    // trips. The Status index serves queries by status.
                    b.HasIndex("ClientId");

                    b.HasIndex("Status");

                    b.ToTable("Trips");
                });

            // A leg belongs to one trip through the required TripId. Stop is a nullable int, and
            // the Ofp columns hold planning values that stay null until written. Both FlightLogId
            // and TripId are indexed, for the relationships declared at the end.
            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
                {
                    b.Property<global::System.Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("AircraftId")
                        .HasColumnType("TEXT");

                    b.Property<string>("ArrivalIcao")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("BlockOutUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid>("CompanyId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("CompletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("DeletedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.Guid?>("FlightLogId")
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

                    b.Property<global::System.DateTime?>("OfpGeneratedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double?>("OfpPlannedBlockMinutes")
                        .HasColumnType("REAL");

                    b.Property<double?>("OfpPlannedRampFuelLb")
                        .HasColumnType("REAL");

                    b.Property<string>("OfpRoute")
                        .HasColumnType("TEXT");

                    // Sequence is a plain int with no unique index, so the database does not stop
                    // two legs of one trip sharing a number. Legs have to be ordered by this
                    // column, since the Guid key carries no order.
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

                    b.Property<global::System.Guid>("TripId")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("WindowEndUtc")
                        .HasColumnType("TEXT");

                    b.Property<global::System.DateTime?>("WindowStartUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.HasIndex("FlightLogId");

                    b.HasIndex("TripId");

                    b.ToTable("TripLegs");
                });

            // Relationships follow the entity blocks. An Aircraft needs its AircraftType, and
            // Restrict means deleting a type that any aircraft row still references fails instead
            // of removing the aircraft. The Type navigation lets queries load the type together
            // with the aircraft.
            modelBuilder.Entity("BelveRo.Core.Domain.Aircraft", b =>
                {
                    b.HasOne("BelveRo.Core.Domain.AircraftType", "Type")
                        .WithMany()
                        .HasForeignKey("AircraftTypeId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Restrict)
                        .IsRequired();

                    // Cascade from Company through its Fleet collection: deleting a Company row
                    // deletes its Aircraft rows. A soft delete through DeletedUtc is an update and
                    // does not cascade, so soft-deleting a company leaves its aircraft rows live.
                    b.HasOne("BelveRo.Core.Domain.Company", null)
                        .WithMany("Fleet")
                        .HasForeignKey("CompanyId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("Type");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.OperatorAircraft", b =>
                {
                    // Same pattern for operators: deleting an Operator row deletes its
                    // OperatorAircraft rows, and soft deletes do not cascade.
                    b.HasOne("BelveRo.Core.Domain.Operator", null)
                        .WithMany("Fleet")
                        .HasForeignKey("OperatorId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Trip", b =>
                {
                    // Optional link from Trip to Client through the nullable ClientId. No delete
                    // behaviour is named, so EF's default for an optional relationship applies,
                    // and a trip with no client is valid.
                    b.HasOne("BelveRo.Core.Domain.Client", "Client")
                        .WithMany()
                        .HasForeignKey("ClientId");

                    b.Navigation("Client");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.TripLeg", b =>
                {
                    // Optional link from a leg to its FlightLog through the nullable FlightLogId,
                    // so a leg can exist before any log is attached.
                    b.HasOne("BelveRo.Core.Domain.FlightLog", "FlightLog")
                        .WithMany()
                        .HasForeignKey("FlightLogId");

                    // Required link from each leg to its trip with Cascade: deleting a Trip row
                    // deletes all of its TripLeg rows, so in the database no leg outlives its
                    // trip.
                    b.HasOne("BelveRo.Core.Domain.Trip", null)
                        .WithMany("Legs")
                        .HasForeignKey("TripId")
                        .OnDelete(global::Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade)
                        .IsRequired();

                    b.Navigation("FlightLog");
                });

            // Principal-side navigations come last: Company.Fleet and Operator.Fleet hold the
            // aircraft collections tied above, and Trip.Legs holds a trip's legs.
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
