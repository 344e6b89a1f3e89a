/*
 * Holds the tunable settings for generating a charter market as one object tree read from the
 * configuration section named by SectionName. CharterOptions is the root, and each nested class
 * groups one concern: bookings, long-haul fuel and rest stops, relief-crew pricing, multi-leg
 * itineraries, quick stops, the payout curve, lead-time shares and fuel-stop offers. Each nested
 * object starts as a fresh instance, collections start empty and several scalars carry defaults,
 * so a setting left out still has a usable non-null value. Only EarliestFor computes anything;
 * every other member is plain storage.
 */
namespace BelveRo.Core.Charters;

using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Weather;

/// <summary>Market-generation settings (configuration section "Charters").</summary>
public sealed class CharterOptions
{
    /// <summary>
    /// Constant name of the section, so code that loads these settings and this class share one
    /// spelling.
    /// </summary>
    public const string SectionName = "Charters";

    public int BoardSize { get; set; }
    public double RefreshMinutes { get; set; }
    public double ExpiryBeforeDepartureHours { get; set; }
    public double DepartureWindowHours { get; set; }

    /// <summary>
    /// Shares for SameDay, NextDay, Week and Later; each stays zero unless configured.
    /// </summary>
    public LeadTimeShares LeadTimePercent { get; set; } = new();
    /// <summary>
    /// Keyed by trip type name as a string; empty unless configured.
    /// </summary>
    public Dictionary<string, double> TripTypeWeights { get; set; } = [];

    public int LaterMaxDays { get; set; }
    public double WeekMaxDays { get; set; }
    /// <summary>How many hours a dated charter may start BEFORE its preferred
    /// departure. ≤ 0 = nothing earlier.</summary>
    public double DatedEarlyHours { get; set; }
    public double BoardSoonDays { get; set; }

    /// <summary>The earliest start of a charter departing at <paramref name="departsUtc"/>:
    /// <see cref="DatedEarlyHours"/> before it. Null when that grace is switched off.</summary>
    public DateTime? EarliestFor(DateTime departsUtc) =>
        DatedEarlyHours > 0 ? departsUtc.AddHours(-DatedEarlyHours) : null;

    public double JetAirportOriginPercent { get; set; }
    public double NearbyOriginMaxNm { get; set; }
    public double CuratedDestinationPercent { get; set; }
    public double RandomDestinationMinRunwayFt { get; set; }
    public double MinTripDistanceNm { get; set; }
    public double DeadlineJobPercent { get; set; }

    public RepositionCoverOptions RepositionCover { get; set; } = new();
    public double RangeDistanceFactor { get; set; }
    public double InSeasonWeightFactor { get; set; }
    public double OffSeasonWeightFactor { get; set; }

    public FuelStopOptions FuelStops { get; set; } = new();
    /// <summary>
    /// Keyed by class name as a string, like the other class maps in this file.
    /// </summary>
    public Dictionary<string, double> MinClassWeights { get; set; } = [];

    public LongHaulOptions LongHaul { get; set; } = new();

    public List<double> PaxWeights { get; set; } = [];
    public List<int> HardSurfaceCodes { get; set; } = [];

    public PayoutCurveOptions PayoutCurve { get; set; } = new();

    public ClientPoolOptions Clients { get; set; } = new();
    public FreelanceOptions Freelance { get; set; } = new();
    public MarketOptions Market { get; set; } = new();
    public RhythmOptions Rhythm { get; set; } = new();
    public ItineraryOptions Itineraries { get; set; } = new();
    public ReturnLaterOptions ReturnLater { get; set; } = new();
    public EmptyLegOptions EmptyLegs { get; set; } = new();
    public TenderOptions Tenders { get; set; } = new();
    public WeatherJobOptions WeatherJobs { get; set; } = new();
    public BookingOptions Bookings { get; set; } = new();
}

public sealed class BookingOptions
{
    public bool Enabled { get; set; }

    public double MinLeadHours { get; set; }
}

public sealed class LongHaulOptions
{
    public bool AllClasses { get; set; }

    public AugmentedCrewPriceOptions AugmentedCrew { get; set; } = new();

    /// <summary>Route distances (nm) per aircraft class beyond which the class must fuel.</summary>
    public Dictionary<string, LongHaulClass> Classes { get; set; } = new();

    /// <summary>
    /// Per-class share and stop cap for fuel-stop routes; a class entry that omits MaxStops gets
    /// FuelStopHaulClass's default of 1.
    /// </summary>
    public Dictionary<string, FuelStopHaulClass> FuelStopClasses { get; set; } = new();

    /// <summary>Ground time at a fuel stop, minutes.</summary>
    public double StopGroundMinutes { get; set; } = 45;

    /// <summary>Block the client is billed per stop, hours.</summary>
    public double StopBilledHours { get; set; } = 0.5;

    public double[] CrewDayFlightHours { get; set; } = [];

    public string[] RestStopClasses { get; set; } = [];

    /// <summary>
    /// Defaults to 10 hours when not configured.
    /// </summary>
    public double RestHours { get; set; } = 10;

    /// <summary>Ground time at a rest stop, minutes.</summary>
    public double RestTurnMinutes { get; set; } = 45;

    /// <summary>
    /// Class names are held as strings; this and CrossContinentFromClass both default to "Midsize".
    /// </summary>
    public string TwoPilotsFromClass { get; set; } = "Midsize";

    public string CrossContinentFromClass { get; set; } = "Midsize";

    /// <summary>
    /// Defaults are 1.02 here and 0.95 for BandReachFactor.
    /// </summary>
    public double BandStartFactor { get; set; } = 1.02;

    public double BandReachFactor { get; set; } = 0.95;

    /// <summary>
    /// Defaults are 80 searches and 20000 cached entries.
    /// </summary>
    public int RouteSearches { get; set; } = 80;

    public int RouteCacheSize { get; set; } = 20000;
}

public sealed class FuelStopHaulClass
{
    public double Percent { get; set; }

    /// <summary>
    /// Default of 1 means a listed class allows one stop unless told otherwise.
    /// </summary>
    public int MaxStops { get; set; } = 1;
}

/// <summary>One aircraft class in the longhaul product mix.</summary>
public sealed class LongHaulClass
{
    public double Percent { get; set; }

    /// <summary>This class's range-distance threshold in nm — routes ABOVE it need a fuel stop.</summary>
    public double MinNm { get; set; }
}

public sealed class ItineraryOptions
{
    // ---- Multi-leg itineraries ----
    public double RoundTripPercent { get; set; }
    public double MultiCityPercent { get; set; }
    public double ShortStayPercent { get; set; }
    public double MaxWaitHours { get; set; }
    public double TourReturnHomePercent { get; set; }
    public double MaxLeadHours { get; set; }
    /// <summary>Hard cap on a multi-leg's total span (first leg → last leg), in hours.</summary>
    public double MaxSpanHours { get; set; }
    public double[] StayHours { get; set; } = [];
    public double[] ShortStayHours { get; set; } = [];

    /// <summary>
    /// Empty unless configured, like the stay-hour arrays above.
    /// </summary>
    public int[] TourLegs { get; set; } = [];

    public QuickStopOptions QuickStops { get; set; } = new();
}

public sealed class QuickStopOptions
{
    public bool Enabled { get; set; }

    public double Percent { get; set; }

    /// <summary>
    /// The class range defaults from "PistonTwin" to "Midsize", given as names.
    /// </summary>
    public string FromClass { get; set; } = "PistonTwin";

    public string ToClass { get; set; } = "Midsize";

    public double MaxLeadHours { get; set; } = 36;

    public int[] Legs { get; set; } = [];

    /// <summary>
    /// Defaults: 1.5 block hours per leg, 36 hours of lead, 50 percent returning home, 10 percent
    /// premium and a 25-minute window.
    /// </summary>
    public double MaxLegBlockHours { get; set; } = 1.5;

    public double[] StopMinutes { get; set; } = [];

    public double ReturnHomePercent { get; set; } = 50;

    public double PremiumPercent { get; set; } = 10;

    public double WindowMinutes { get; set; } = 25;
}

public sealed class PayoutCurveOptions
{
    public double StdDevPercent { get; set; }
    public double RegularMinPercent { get; set; }
    public double RegularMaxPercent { get; set; }
    public double PremiumAboveSigma { get; set; }
    public double PremiumMinPercent { get; set; }
    public double PremiumPercentPerSigma { get; set; }
    public double PremiumMaxPercent { get; set; }
    public double[] PremiumNoticeHours { get; set; } = [];
    public double[] PremiumDeadlineSlackHours { get; set; } = [];
    public double PremiumDeadlinePercent { get; set; }
    public double PremiumExpiryBeforeDepartureHours { get; set; }
}

public sealed class LeadTimeShares
{
    public double SameDay { get; set; }
    public double NextDay { get; set; }
    public double Week { get; set; }
    public double Later { get; set; }
}

public sealed class FuelStopOptions
{
    public double NonstopRangePercent { get; set; }

    public double MaxDetourPercent { get; set; }

    public int MaxOffered { get; set; }
}

public sealed class AugmentedCrewPriceOptions
{
    public bool Enabled { get; set; }

    /// <summary>
    /// Money amounts use decimal, while hour thresholds below use double.
    /// </summary>
    public decimal ReliefPilotDayUsd { get; set; }

    public decimal NightUsd { get; set; }

    /// <summary>
    /// Block-hour thresholds default to 10, 12 and 16 hours, in rising order.
    /// </summary>
    public double FromBlockHours { get; set; } = 10;

    public double FourPilotsFromBlockHours { get; set; } = 12;

    public double MaxBlockHours { get; set; } = 16;

    /// <summary>
    /// Typed as AircraftClass values rather than the string class names used elsewhere in these
    /// options.
    /// </summary>
    public AircraftClass[] Classes { get; set; } = [];
}
