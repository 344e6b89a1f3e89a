/*
 * Defines the Entity Framework Core context for the shared world database: airports with their
 * runways and radio frequencies, the downloaded market, holiday, school-break and event data with
 * the fetch record of each source, the player's event corrections and tuning overrides, and the
 * airport layouts read from the map. Callers pass only options; every save uses the same world.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;

namespace BelveRo.Data;

/// <summary>
/// The world database (world.db), the other half of the split beside <see cref="SaveDbContext"/>.
/// </summary>
public sealed class WorldDbContext(DbContextOptions<WorldDbContext> options) : DbContext(options)
{
    public DbSet<Airport> Airports => Set<Airport>();
    public DbSet<Runway> Runways => Set<Runway>();
    public DbSet<AirportFrequency> AirportFrequencies => Set<AirportFrequency>();
    public DbSet<FuelBenchmarkPrice> FuelBenchmarkPrices => Set<FuelBenchmarkPrice>();
    public DbSet<MarketDataFetch> MarketDataFetches => Set<MarketDataFetch>();
    public DbSet<AirportDemandWeight> AirportDemandWeights => Set<AirportDemandWeight>();
    public DbSet<PublicHoliday> PublicHolidays => Set<PublicHoliday>();
    public DbSet<SchoolBreak> SchoolBreaks => Set<SchoolBreak>();
    public DbSet<RealEvent> RealEvents => Set<RealEvent>();
    public DbSet<EventCorrection> EventCorrections => Set<EventCorrection>();
    public DbSet<TuningOverride> TuningOverrides => Set<TuningOverride>();
    public DbSet<StoredAirportLayout> AirportLayouts => Set<StoredAirportLayout>();

    /// <summary>How an airport is named in a message: its ICAO code, upper case.</summary>
    public static string Airport(string icao) => icao.Trim().ToUpperInvariant();

    /// <summary>
    /// Keys follow the lookups of the stores: airports by ICAO, one fuel price per series and day,
    /// one fetch record per source, one demand weight per airport, one holiday per country, day
    /// and name, one layout per airport.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        model.Entity<Airport>(e =>
        {
            e.HasKey(x => x.Icao);
            e.Property(x => x.Icao).HasMaxLength(8);
            e.Property(x => x.Name).HasMaxLength(64);
            e.Property(x => x.Region).HasMaxLength(4);
            e.HasIndex(x => new { x.Latitude, x.Longitude });
            e.HasMany(x => x.Runways).WithOne().HasForeignKey(x => x.AirportIcao).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Frequencies).WithOne().HasForeignKey(x => x.AirportIcao).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<Runway>().Property(x => x.Designation).HasMaxLength(16);
        model.Entity<FuelBenchmarkPrice>(e =>
        {
            e.HasKey(x => new { x.Series, x.Date });
            e.Property(x => x.Series).HasMaxLength(32);
        });
        model.Entity<MarketDataFetch>(e =>
        {
            e.HasKey(x => x.Source);
            e.Property(x => x.Source).HasMaxLength(32);
            e.Property(x => x.ETag).HasMaxLength(128);
        });
        model.Entity<AirportDemandWeight>().HasKey(x => x.Icao);
        model.Entity<PublicHoliday>().HasKey(x => new { x.CountryCode, x.Date, x.Name });
        model.Entity<SchoolBreak>().HasIndex(x => x.CountryCode);
        model.Entity<EventCorrection>().HasIndex(x => x.EventId);
        model.Entity<TuningOverride>().HasKey(x => x.Key);
        model.Entity<StoredAirportLayout>().HasKey(x => x.Icao);
    }
}
