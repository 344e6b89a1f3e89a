/*
 * Holds the settings for roadshow tours, bound from the Roadshows configuration section, and the
 * records that describe a tour: the financial centres it may visit, its stops and the priced plan.
 * RoadshowPlan keeps the legs and a price breakdown. From the legs it derives what the tour
 * charges beyond them and when it first departs and last lands. These types only carry data and a
 * few derived values and do not build a tour.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The roadshow book: tours the banks put a company on. Bound from the
/// Roadshows section; off unless enabled.</summary>
public sealed class RoadshowOptions
{
    public const string SectionName = "Roadshows";

    /// <summary>
    /// Defaults to false, so a missing section or key leaves the feature off.
    /// </summary>
    public bool Enabled { get; set; }

    // How many of these a company holds a year, by its size.
    public Dictionary<string, double> PerYearBySize { get; set; } = new();
    public List<string> ListingKinds { get; set; } = [];
    public List<string> FundraisingKinds { get; set; } = [];
    public double RaiseEveryYears { get; set; } = 3;
    public double GrowingFactor { get; set; } = 2;
    /// <summary>
    /// These arrays start empty and hold values only when the section supplies them.
    /// </summary>
    public int[] Cities { get; set; } = [];
    public int[] Days { get; set; } = [];
    public int[] CitiesPerDay { get; set; } = [];
    public double[] MeetingHours { get; set; } = [];
    public double[] DayLocalHours { get; set; } = [];
    public double GroundMinutes { get; set; } = 30;
    public double MaxNmFromHome { get; set; } = 2500;
    public double[] TierWeights { get; set; } = [];
    public int[] PartyBankers { get; set; } = [];
    public Dictionary<string, double> ClassWeights { get; set; } = new();

    public int[] PostDaysAhead { get; set; } = [];
    public double FirstCallHours { get; set; } = 12;
    public double TenderHours { get; set; } = 48;
    public double CloseBeforeHours { get; set; } = 72;

    public double WindowHours { get; set; } = 1;

    public TenderWeights Weights { get; set; } = new();
    /// <summary>
    /// Starts with a Weight of 45, set when the options object is constructed.
    /// </summary>
    public News.NewsPosterOptions News { get; set; } = new() { Weight = 45 };
}

/// <summary>One city the book keeps: where it is, its Global Financial Centres Index
/// rank and tier, and the airport that serves it.</summary>
public sealed record FinancialCentre(string City, string Country, int GfciRank, int Tier, string Icao);

/// <summary>One stop of a tour: the airport, the city, the meeting window and the day
/// of the tour.</summary>
public sealed record RoadshowStop(string Icao, string City, DateTime MeetingStartUtc,
                                  DateTime MeetingEndUtc, int Day);

/// <summary>A priced tour: the class, the days, the stops and legs, the price and the
/// parts it is made of.</summary>
public sealed record RoadshowPlan(AircraftClass Class, int Days, IReadOnlyList<RoadshowStop> Stops,
    IReadOnlyList<Trips.ItineraryLeg> Legs, decimal Price)
{
    /// <summary>
    /// These init-only parts of the price stay zero, and PeakName stays null, unless they are set
    /// when the plan is built.
    /// </summary>
    public decimal BaseAmount { get; init; }
    public decimal Fees { get; init; }
    public decimal PeakSurcharge { get; init; }
    public string? PeakName { get; init; }
    public decimal LongRangeSurcharge { get; init; }
    public decimal HourlyRate { get; init; }

    /// <summary>What the tour charges beyond its legs: Price less the legs' own prices.</summary>
    public decimal StandbyAmount => Price - Legs.Sum(l => l.Price);
    /// <summary>
    /// Reads the first leg, so a plan needs at least one leg: with an empty list this index is out
    /// of range.
    /// </summary>
    public DateTime FirstDepartsUtc => Legs[0].WindowStartUtc;
    /// <summary>
    /// Adds the last leg's block hours to its window start: a window opening at 14:00 UTC with 2.5
    /// block hours lands at 16:30 UTC.
    /// </summary>
    public DateTime LastLandsUtc { get { var l = Legs[^1]; return l.WindowStartUtc.AddHours(l.BlockHours); } }
}
