/*
 * The world model as the migrations leave it, for EF Core to compare the current model with.
 */
using System;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace BelveRo.Data.Migrations.World
{
    [DbContext(typeof(WorldDbContext))]
    partial class WorldDbContextModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// EF Core calls this to rebuild the model the migrations leave, and compares it with the
        /// current model to work out the next migration's steps. Editing it by hand changes what
        /// those steps will be. The column types are SQLite storage classes, so every value is kept
        /// as TEXT, REAL or INTEGER.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // This annotation records the EF Core tooling the snapshot was written with. It is
            // metadata only and maps to no table or column.
            modelBuilder.HasAnnotation("ProductVersion", "10.0.15");

            modelBuilder.Entity("BelveRo.Core.Domain.Airport", b =>
                {
                    // The ICAO code is the key, so each airport appears at most once. SQLite does
                    // not enforce declared lengths on TEXT columns, so the limit of 8 holds only
                    // where EF Core or the model checks it.
                    b.Property<string>("Icao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double>("ElevationFt")
                        .HasColumnType("REAL");

                    b.Property<bool>("HasTower")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Iata")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    // DateTime values are stored as TEXT, so SQL comparisons on this column
                    // compare text, not instants.
                    b.Property<DateTime>("ImportedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsLarge")
                        .HasColumnType("INTEGER");

                    b.Property<double>("Latitude")
                        .HasColumnType("REAL");

                    b.Property<double>("Longitude")
                        .HasColumnType("REAL");

                    b.Property<string>("Municipality")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Region")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    // Runways and frequencies point at this key through their AirportIcao columns,
                    // as configured at the end of this method.
                    b.HasKey("Icao");

                    // The composite index leads with Latitude, so lookups that filter on latitude,
                    // or on both coordinates, can use it. A filter on longitude alone cannot seek
                    // on it.
                    b.HasIndex("Latitude", "Longitude");

                    b.ToTable("Airports");
                });

            // This entity is keyed by an ICAO code, but no relationship to Airports is configured
            // here. The database therefore lets a weight exist for a code with no airport row.
            modelBuilder.Entity("BelveRo.Core.Domain.AirportDemandWeight", b =>
                {
                    b.Property<string>("Icao")
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Weight")
                        .HasColumnType("REAL");

                    b.HasKey("Icao");

                    b.ToTable("AirportDemandWeights");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.AirportFrequency", b =>
                {
                    // The integer key is generated on add, so new rows get their Id from SQLite
                    // when they are inserted.
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Description")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double>("Mhz")
                        .HasColumnType("REAL");

                    b.Property<string>("Type")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // Frequencies are looked up by their airport's code, and this index also backs
                    // the cascade delete from Airports.
                    b.HasIndex("AirportIcao");

                    b.ToTable("AirportFrequencies");
                });

            // This entity has a composite key, so there is one price per series per date.
            // Inserting a second row for the same pair conflicts with the key.
            modelBuilder.Entity("BelveRo.Core.Domain.FuelBenchmarkPrice", b =>
                {
                    b.Property<string>("Series")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FetchedUtc")
                        .HasColumnType("TEXT");

                    // SQLite has no decimal storage class, so the provider keeps decimals as TEXT.
                    // Ordering or summing this column in SQL works on text, not on numbers.
                    b.Property<decimal>("PricePerUsGallon")
                        .HasColumnType("TEXT");

                    b.HasKey("Series", "Date");

                    b.ToTable("FuelBenchmarkPrices");
                });

            // There is one row per source. The three timestamps are nullable, so a row can exist
            // with any or none of them set.
            modelBuilder.Entity("BelveRo.Core.Domain.MarketDataFetch", b =>
                {
                    b.Property<string>("Source")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    b.Property<string>("ETag")
                        .HasMaxLength(128)
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastAttemptUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastModifiedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("LastSuccessUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Source");

                    b.ToTable("MarketDataFetches");
                });

            // Name is part of the composite key, so two holidays on the same day in the same
            // country can both be stored if their names differ. As a key part, Name must be
            // non-null even though it is not marked required.
            modelBuilder.Entity("BelveRo.Core.Domain.PublicHoliday", b =>
                {
                    b.Property<string>("CountryCode")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Date")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FetchedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsNational")
                        .HasColumnType("INTEGER");

                    b.Property<string>("LocalName")
                        .HasColumnType("TEXT");

                    b.HasKey("CountryCode", "Date", "Name");

                    b.ToTable("PublicHolidays");
                });

            // Runway takes its key and its airport link the same way AirportFrequency does.
            modelBuilder.Entity("BelveRo.Core.Domain.Runway", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("AirportIcao")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Designation")
                        .IsRequired()
                        .HasMaxLength(16)
                        .HasColumnType("TEXT");

                    b.Property<double>("HeadingTrue")
                        .HasColumnType("REAL");

                    b.Property<double>("Latitude")
                        .HasColumnType("REAL");

                    b.Property<double>("LengthFt")
                        .HasColumnType("REAL");

                    b.Property<bool>("Lighted")
                        .HasColumnType("INTEGER");

                    b.Property<double>("Longitude")
                        .HasColumnType("REAL");

                    // Surface is stored as a plain integer. A stored row keeps its meaning only
                    // while the integer values of the model's surface property stay the same.
                    b.Property<int>("Surface")
                        .HasColumnType("INTEGER");

                    b.Property<double>("WidthFt")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    b.HasIndex("AirportIcao");

                    b.ToTable("Runways");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.SchoolBreak", b =>
                {
                    // The string key has no value generation, so whoever inserts a SchoolBreak
                    // must supply its Id.
                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("CountryCode")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("End")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FetchedUtc")
                        .HasColumnType("TEXT");

                    b.Property<bool>("IsNationwide")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("Start")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // The index on CountryCode serves lookups of breaks by country. It is not
                    // unique, so a country can have many breaks.
                    b.HasIndex("CountryCode");

                    b.ToTable("SchoolBreaks");
                });

            // The entity is mapped to the AirportLayouts table, a name that differs from the
            // entity's. Each ICAO code has at most one stored layout.
            modelBuilder.Entity("BelveRo.Core.Domain.StoredAirportLayout", b =>
                {
                    b.Property<string>("Icao")
                        .HasColumnType("TEXT");

                    b.Property<string>("Json")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("ReadUtc")
                        .HasColumnType("TEXT");

                    b.HasKey("Icao");

                    b.ToTable("AirportLayouts");
                });

            // Each key holds one decimal override, stored as TEXT like the fuel prices.
            modelBuilder.Entity("BelveRo.Core.Domain.TuningOverride", b =>
                {
                    b.Property<string>("Key")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("UpdatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("Value")
                        .HasColumnType("TEXT");

                    b.HasKey("Key");

                    b.ToTable("TuningOverrides");
                });

            // Most columns are nullable, so a correction can carry only the fields it changes.
            modelBuilder.Entity("BelveRo.Core.Events.EventCorrection", b =>
                {
                    // A Guid key that is generated on add gets its value from EF Core when the
                    // entity is added, and SQLite stores it as TEXT.
                    b.Property<Guid>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .HasColumnType("TEXT");

                    b.Property<int?>("Category")
                        .HasColumnType("INTEGER");

                    b.Property<string>("City")
                        .HasColumnType("TEXT");

                    b.Property<string>("Country")
                        .HasColumnType("TEXT");

                    b.Property<string>("CreatedBy")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("EndLocalDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("EventId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<double?>("Importance")
                        .HasColumnType("REAL");

                    b.Property<int>("Kind")
                        .HasColumnType("INTEGER");

                    b.Property<string>("League")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("LocalDate")
                        .HasColumnType("TEXT");

                    b.Property<string>("Name")
                        .HasColumnType("TEXT");

                    b.Property<string>("Note")
                        .HasColumnType("TEXT");

                    b.Property<string>("RemovedBy")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("RemovedUtc")
                        .HasColumnType("TEXT");

                    b.Property<DateTime?>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Tier")
                        .HasColumnType("TEXT");

                    b.Property<string>("Venue")
                        .HasColumnType("TEXT");

                    b.Property<string>("WasAirport")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("WasDay")
                        .HasColumnType("TEXT");

                    b.Property<string>("WasName")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    // EventId is indexed for lookups but has no relationship configured to
                    // RealEvents. A correction can therefore name an event id that has no stored
                    // row.
                    b.HasIndex("EventId");

                    b.ToTable("EventCorrections");
                });

            // RealEvent's string Id is not generated, so the inserting code supplies it.
            modelBuilder.Entity("BelveRo.Core.Events.RealEvent", b =>
                {
                    b.Property<string>("Id")
                        .HasColumnType("TEXT");

                    b.Property<string>("AirportIcao")
                        .HasColumnType("TEXT");

                    b.Property<string>("AwayTeam")
                        .HasColumnType("TEXT");

                    // Here Category, Importance and LocalDate are non-nullable, while the matching
                    // columns on EventCorrection are nullable.
                    b.Property<int>("Category")
                        .HasColumnType("INTEGER");

                    b.Property<string>("City")
                        .HasColumnType("TEXT");

                    b.Property<string>("Country")
                        .HasColumnType("TEXT");

                    b.Property<DateOnly?>("EndLocalDate")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FetchedUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("HomeTeam")
                        .HasColumnType("TEXT");

                    b.Property<double>("Importance")
                        .HasColumnType("REAL");

                    b.Property<double?>("Latitude")
                        .HasColumnType("REAL");

                    b.Property<string>("League")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateOnly>("LocalDate")
                        .HasColumnType("TEXT");

                    b.Property<double?>("Longitude")
                        .HasColumnType("REAL");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Source")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("SourceId")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<string>("Stage")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("StartUtc")
                        .HasColumnType("TEXT");

                    b.Property<string>("Venue")
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("RealEvents");
                });

            // A second Entity call for the same type adds to its earlier configuration. This block
            // sets up the required link from AirportFrequency.AirportIcao to Airport.
            modelBuilder.Entity("BelveRo.Core.Domain.AirportFrequency", b =>
                {
                    // The dependent side has no navigation property, which is why null is passed.
                    // The principal side reaches its frequencies through Frequencies.
                    b.HasOne("BelveRo.Core.Domain.Airport", null)
                        .WithMany("Frequencies")
                        .HasForeignKey("AirportIcao")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Runway", b =>
                {
                    // Runways follow the same rules: each needs an existing airport, and they are
                    // deleted with it through the Runways navigation.
                    b.HasOne("BelveRo.Core.Domain.Airport", null)
                        .WithMany("Runways")
                        .HasForeignKey("AirportIcao")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            // This block declares Airport's two collection navigations, which the relationships
            // above fill. They add no columns.
            modelBuilder.Entity("BelveRo.Core.Domain.Airport", b =>
                {
                    b.Navigation("Frequencies");

                    b.Navigation("Runways");
                });
#pragma warning restore 612, 618
        }
    }
}
