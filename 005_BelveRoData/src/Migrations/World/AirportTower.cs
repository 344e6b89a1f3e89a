/*
 * Adds a required boolean HasTower column to the Airports table, and Down removes it again.
 * BuildTargetModel does not change the database. It describes the complete schema expected once Up
 * has run: airports with their runways, fuel benchmark prices and market data fetch records. EF
 * Core uses that description to compare against later model changes.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BelveRo.Data;

#nullable disable

namespace BelveRo.Data.Migrations.World
{
    /// <summary>
    /// The context attribute ties this migration to WorldDbContext. The id in the Migration
    /// attribute sets its place in the order in which migrations are applied.
    /// </summary>
    [DbContext(typeof(WorldDbContext))]
    [Migration("20261021220225_AirportTower")]
    public class AirportTower : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // SQLite has no boolean type, so the flag is stored as an INTEGER. The column is not
            // nullable, so a default is needed for rows that already exist: every existing airport
            // reads as having no tower until its row is updated.
            migrationBuilder.AddColumn<bool>(
                name: "HasTower",
                table: "Airports",
                type: "INTEGER",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored tower flag. Applying Up again resets all airports
            // to false.
            migrationBuilder.DropColumn(
                name: "HasTower",
                table: "Airports");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("ProductVersion", "10.0.13");

            // Airports are keyed by their Icao text, which is at most 8 characters. The other
            // properties follow the key in alphabetical order.
            modelBuilder.Entity("BelveRo.Core.Domain.Airport", b =>
                {
                    b.Property<string>("Icao")
                        .HasMaxLength(8)
                        .HasColumnType("TEXT");

                    b.Property<double>("ElevationFt")
                        .HasColumnType("REAL");

                    // This entry matches the column added in Up, so the recorded model agrees with
                    // the altered table.
                    b.Property<bool>("HasTower")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime>("ImportedUtc")
                        .HasColumnType("TEXT");

                    b.Property<double>("Latitude")
                        .HasColumnType("REAL");

                    b.Property<double>("Longitude")
                        .HasColumnType("REAL");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasMaxLength(64)
                        .HasColumnType("TEXT");

                    b.Property<string>("Region")
                        .IsRequired()
                        .HasMaxLength(4)
                        .HasColumnType("TEXT");

                    b.HasKey("Icao");

                    // The composite index lists Latitude first. It helps most with lookups that
                    // filter on latitude, or on latitude and longitude together.
                    b.HasIndex("Latitude", "Longitude");

                    b.ToTable("Airports");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.FuelBenchmarkPrice", b =>
                {
                    b.Property<string>("Series")
                        .HasMaxLength(32)
                        .HasColumnType("TEXT");

                    // The SQLite provider stores DateOnly and decimal values as TEXT, so the
                    // database compares them as text.
                    b.Property<DateOnly>("Date")
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("FetchedUtc")
                        .HasColumnType("TEXT");

                    b.Property<decimal>("PricePerUsGallon")
                        .HasColumnType("TEXT");

                    // The composite key allows one price per series per date. Inserting a second
                    // row for the same pair fails.
                    b.HasKey("Series", "Date");

                    b.ToTable("FuelBenchmarkPrices");
                });

            // There is one fetch record per Source. ETag and all three timestamps may be null.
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

            modelBuilder.Entity("BelveRo.Core.Domain.Runway", b =>
                {
                    // An INTEGER key with ValueGeneratedOnAdd lets SQLite assign the Id when a
                    // runway is inserted.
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

                    b.Property<double>("Longitude")
                        .HasColumnType("REAL");

                    // Surface is stored as a plain integer.
                    b.Property<int>("Surface")
                        .HasColumnType("INTEGER");

                    b.Property<double>("WidthFt")
                        .HasColumnType("REAL");

                    b.HasKey("Id");

                    // This index on the foreign key speeds up loading an airport's runways and the
                    // cascade deletes below.
                    b.HasIndex("AirportIcao");

                    b.ToTable("Runways");
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Runway", b =>
                {
                    // Every runway must belong to an existing airport. Deleting an airport also
                    // deletes its runways. The null argument means Runway has no navigation back
                    // to its airport.
                    b.HasOne("BelveRo.Core.Domain.Airport", null)
                        .WithMany("Runways")
                        .HasForeignKey("AirportIcao")
                        .OnDelete(DeleteBehavior.Cascade)
                        .IsRequired();
                });

            modelBuilder.Entity("BelveRo.Core.Domain.Airport", b =>
                {
                    // Airport exposes its runways through the Runways collection, which is the
                    // inverse of the relationship configured above.
                    b.Navigation("Runways");
                });
#pragma warning restore 612, 618
        }
    }
}
