/*
 * Holds the world market's stored figures: each region's demand, its posted and taken events,
 * snapshots of the whole board, the fuel benchmark prices and the state of each outside data fetch.
 */
namespace BelveRo.Core.Domain;

/// <summary>The market state of one region.</summary>
public sealed class MarketRegion : Entity
{
    public DateTime AdvancedUtc { get; set; }
    public int Companies { get; set; }
    public DateTime? CompaniesHeldUntilUtc { get; set; }
    public double DemandPercent { get; set; }
    public string RegionId { get; set; } = "";
    public double ServedJobs { get; set; }
    public double UnservedJobs { get; set; }
    public double NpcTurnedAway { get; set; }
    public DateTime? OperatorsSettledUtc { get; set; }
    /// <summary>The region's airport work as last sampled (JSON), and when.</summary>
    public string? AirportWorkJson { get; set; }
    public DateTime? AirportWorkSampledUtc { get; set; }
    /// <summary>The months the region's operators, their reactions and its firms were last stepped.</summary>
    public DateTime? OperatorsMonthUtc { get; set; }
    public DateTime? ReactionsMonthUtc { get; set; }
    public DateTime? FirmsMonthUtc { get; set; }
}

/// <summary>What happened to one region's board in one step.</summary>
public sealed class MarketEvent
{
    public long Id { get; set; }
    public DateTime CreatedUtc { get; set; }
    public int Posted { get; set; }
    public string RegionId { get; set; } = "";
    public int Removed { get; set; }
    public int Taken { get; set; }
}

/// <summary>The whole board at one moment.</summary>
public sealed class MarketSnapshot
{
    public Guid Id { get; set; }
    public string ClassesJson { get; set; } = "";
    public int GigsExpired { get; set; }
    public int GigsPosted { get; set; }
    public double Hours { get; set; }
    public int OpenGigs { get; set; }
    public int OpenMarket { get; set; }
    public int Regions { get; set; }
    public int SeededRegions { get; set; }
    public DateTime TakenUtc { get; set; }
    /// <summary>The jobs posted and taken by operators, by class, as JSON counts.</summary>
    public string? PostedJson { get; set; }
    public string? NpcTakenJson { get; set; }
    public int Target { get; set; }
}

/// <summary>One day's benchmark jet fuel price of a series.</summary>
public sealed class FuelBenchmarkPrice
{
    public string Series { get; set; } = "";
    public DateOnly Date { get; set; }
    public DateTime FetchedUtc { get; set; }
    public decimal PricePerUsGallon { get; set; }
}

/// <summary>When an outside data source was last fetched and what it answered.</summary>
public sealed class MarketDataFetch
{
    public string Source { get; set; } = "";
    public string? ETag { get; set; }
    public DateTime? LastAttemptUtc { get; set; }
    public DateTime? LastModifiedUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
}

/// <summary>One day's tally of jobs and revenue for a region, class, source and outcome.</summary>
public sealed class MarketDayTotal
{
    public int Day { get; set; }
    public string RegionId { get; set; } = "";
    public string Class { get; set; } = "";
    public string Source { get; set; } = "";
    public string Outcome { get; set; } = "";
    public int Jobs { get; set; }
    public long RevenueUsd { get; set; }
    public int RepeatJobs { get; set; }
    public long RepeatRevenueUsd { get; set; }
}

/// <summary>One day's take-up of jobs for a money band and price band, by outcome.</summary>
public sealed class MarketTakeUpTotal
{
    public int Day { get; set; }
    public int MoneyBand { get; set; }
    public int PriceBand { get; set; }
    public string Outcome { get; set; } = "";
    public int Jobs { get; set; }
}

/// <summary>How much demand an airport draws, as measured from an outside source.</summary>
public sealed class AirportDemandWeight
{
    public string Icao { get; set; } = "";
    public double Weight { get; set; }
    public string Source { get; set; } = "";
    public DateTime UpdatedUtc { get; set; }
}
