/*
 * Declares the configuration objects bound from the Cabin section, covering Wi-Fi levels and
 * coverage, working flights, galley and seat-layout costs, ground services, cleaning and request
 * effects. CabinOptions is the root and holds each subsection as a property that defaults to a
 * new, empty instance. Many costs are keyed by aircraft-class or tier name as strings, so a
 * missing key is a lookup that finds nothing. The DataAnnotations Required attribute marks every
 * setting.
 */
using System.ComponentModel.DataAnnotations;

namespace BelveRo.Core.Cabin;

/// <summary>
/// <c>appsettings.json</c>'s <c>Cabin</c>: what each cabin feature costs where an aircraft carries
/// it, and how meeting or missing a client's cabin requests plays out.
/// </summary>
public sealed class CabinOptions
{
    /// <summary>
    /// The configuration key under which this root is bound.
    /// </summary>
    public const string SectionName = "Cabin";

    /// <summary>
    /// False keeps the cabin off, so aircraft behave exactly as they did before the cabin existed.
    /// </summary>
    [Required]
    public bool Enabled { get; set; }

    [Required]
    public double InstallHours { get; set; }

    [Required]
    public double ValueKeptPercent { get; set; }

    /// <summary>How many requests are drawn at most.</summary>
    [Required]
    public int MaxRequestsDrawn { get; set; }

    /// <summary>Comfort added to a client's cabin for every amenity missed — never past <see cref="MaxUnaskedComfort"/>.</summary>
    [Required]
    public double UnaskedComfort { get; set; }

    /// <summary>The <see cref="UnaskedComfort"/> cap.</summary>
    [Required]
    public double MaxUnaskedComfort { get; set; }

    /// <summary>
    /// Each subsection starts as a new object, so a configuration that omits it yields zero values
    /// and empty collections, not null.
    /// </summary>
    public WifiOptions Wifi { get; set; } = new();
    public WorkingFlightOptions WorkingFlights { get; set; } = new();
    public GalleyOptions Galley { get; set; } = new();
    public SeatLayoutOptions SeatLayout { get; set; } = new();
    public ServiceOptions Services { get; set; } = new();
    public CleanOptions Clean { get; set; } = new();
    public RequestEffectOptions Effects { get; set; } = new();
}

/// <summary>
/// <c>Cabin:Wifi</c>: the three levels an aircraft can carry (<c>FromClass</c> a floor;
/// <c>CoverageBoxes</c> the regions a link works over), the ask by aircraft class in
/// <c>AskPercentByClass</c>, and a coverage sample every <c>SampleEveryNm</c> along the leg.
/// </summary>
public sealed class WifiOptions
{
    /// <summary>
    /// Each level is priced by its own WifiLevelOptions; the three share one shape and differ only
    /// in their values.
    /// </summary>
    [Required]
    public WifiLevelOptions Messaging { get; set; } = new();

    [Required]
    public WifiLevelOptions AirToGround { get; set; } = new();

    [Required]
    public WifiLevelOptions Satellite { get; set; } = new();

    /// <summary>
    /// Coverage is sampled at points along the leg, this many nautical miles apart, and the covered
    /// share is compared with the thresholds below.
    /// </summary>
    [Required]
    public double SampleEveryNm { get; set; }

    /// <summary>The covered share of samples at which the request counts as met.</summary>
    [Required]
    public double MetCoveredPercent { get; set; }

    [Required]
    public double PartCoveredPercent { get; set; }

    [Required]
    public List<CoverageBox> CoverageBoxes { get; set; } = [];

    /// <summary>
    /// Keys are aircraft-class names as strings.
    /// </summary>
    [Required]
    public Dictionary<string, double> AskPercentByClass { get; set; } = new();
}

/// <summary>One Wi-Fi level's price tag on an aircraft: money to install it, monthly upkeep, and per flight hour.</summary>
public sealed class WifiLevelOptions
{
    [Required]
    public decimal InstalledUsd { get; set; }

    [Required]
    public decimal MonthlyUsd { get; set; }

    [Required]
    public decimal PerFlightHourUsd { get; set; }

    /// <summary>
    /// Required rejects an empty string by default, so the "" default fails validation unless a
    /// class name is set.
    /// </summary>
    [Required]
    public string FromClass { get; set; } = "";
}

/// <summary>A <c>Wifi:CoverageBoxes</c> rectangle, in degrees.</summary>
public sealed class CoverageBox
{
    [Required]
    public string Name { get; set; } = "";

    [Required]
    public double South { get; set; }

    [Required]
    public double North { get; set; }

    [Required]
    public double West { get; set; }

    [Required]
    public double East { get; set; }

    /// <summary>
    /// All four edges are inclusive, and a point matches only when West ≤ longitude ≤ East, so a
    /// box with West above East contains no point.
    /// </summary>
    public bool Contains(double latitude, double longitude)
        => latitude >= South && latitude <= North && longitude >= West && longitude <= East;
}

/// <summary>
/// <c>Cabin:WorkingFlights</c>: the chance an executive job is a working flight, and the premium it
/// adds on top of standard charter rates from <c>FromClass</c> up.
/// </summary>
public sealed class WorkingFlightOptions
{
    /// <summary>
    /// A percent chance, from 0 to 100.
    /// </summary>
    [Required]
    public double ExecutiveJobPercent { get; set; }

    [Required]
    public decimal PremiumPercent { get; set; }

    /// <summary>
    /// The empty default fails Required validation, as with FromClass on the Wi-Fi levels.
    /// </summary>
    [Required]
    public string FromClass { get; set; } = "";
}

/// <summary>
/// <c>Cabin:Galley</c>: what a galley costs to install by aircraft class, and the class from which
/// one comes included.
/// </summary>
public sealed class GalleyOptions
{
    /// <summary>
    /// Keys are aircraft-class names.
    /// </summary>
    [Required]
    public Dictionary<string, decimal> InstalledUsdByClass { get; set; } = new();

    /// <summary>
    /// A class name; the empty default fails Required validation.
    /// </summary>
    [Required]
    public string IncludedFromClass { get; set; } = "";
}

/// <summary>
/// <c>Cabin:SeatLayout</c>: what a change to an aircraft's seat layout costs, by class.
/// </summary>
public sealed class SeatLayoutOptions
{
    /// <summary>
    /// Keys are aircraft-class names.
    /// </summary>
    [Required]
    public Dictionary<string, decimal> ChangeUsdByClass { get; set; } = new();
}

/// <summary>
/// <c>Cabin:Services</c>: what a pilot spends on extras around a charter — catering, a car, customs —
/// each priced here, with the client's markup and the discount at one's own FBO.
/// </summary>
public sealed class ServiceOptions
{
    [Required]
    public CateringOptions Catering { get; set; } = new();

    [Required]
    public CarOptions Car { get; set; } = new();

    [Required]
    public CustomsOptions Customs { get; set; } = new();

    /// <summary>
    /// Both this markup and the discount below are percents, held as decimal for money math.
    /// </summary>
    [Required]
    public decimal ClientMarkupPercent { get; set; }

    [Required]
    public decimal OwnFboDiscountPercent { get; set; }
}

/// <summary>
/// <c>Services:Catering</c>: three ordering levels — light, hot, full — each a per-person price,
/// champagne flat per trip, and a factor per tier in <c>TierFactor</c>.
/// </summary>
public sealed class CateringOptions
{
    [Required]
    public decimal LightPerPersonUsd { get; set; }

    [Required]
    public decimal HotPerPersonUsd { get; set; }

    [Required]
    public decimal FullPerPersonUsd { get; set; }

    [Required]
    public decimal ChampagnePerTripUsd { get; set; }

    /// <summary>
    /// Keys are tier names, and each value scales the per-person and champagne prices.
    /// </summary>
    [Required]
    public Dictionary<string, decimal> TierFactor { get; set; } = new();
}

/// <summary>
/// <c>Services:Car</c>: ground transport, one set price per party band in <c>ByParty</c>, a factor
/// per tier in <c>TierFactor</c>, and the tiers that get none.
/// </summary>
public sealed class CarOptions
{
    /// <summary>
    /// Each band holds the largest party it covers and its price.
    /// </summary>
    [Required]
    public List<PartyBand> ByParty { get; set; } = [];

    /// <summary>
    /// Keys are tier names.
    /// </summary>
    [Required]
    public Dictionary<string, decimal> TierFactor { get; set; } = new();

    /// <summary>Tiers for which no car is arranged.</summary>
    [Required]
    public List<string> NotAtTiers { get; set; } = [];
}

/// <summary>One <c>Car:ByParty</c> band — up to this size, this much.</summary>
public sealed class PartyBand
{
    /// <summary>
    /// The upper party size this band covers.
    /// </summary>
    [Required]
    public int UpToParty { get; set; }

    [Required]
    public decimal Usd { get; set; }
}

/// <summary>
/// <c>Services:Customs</c>: fees at the arrival airport by the aircraft's MTOW, the tiers served at
/// any FBO, and the groups that go free.
/// </summary>
public sealed class CustomsOptions
{
    /// <summary>
    /// Each band holds the heaviest maximum take-off weight it covers and its fee.
    /// </summary>
    [Required]
    public List<MtowBand> ByMtow { get; set; } = [];

    [Required]
    public List<string> AnyFboAtTiers { get; set; } = [];

    /// <summary>
    /// Maps a name to a list of group names that pay no customs fee.
    /// </summary>
    [Required]
    public Dictionary<string, List<string>> FreeGroups { get; set; } = new();
}

/// <summary>One <c>Customs:ByMtow</c> band — up to this weight, this much.</summary>
public sealed class MtowBand
{
    /// <summary>
    /// In pounds, the heaviest maximum take-off weight this band covers.
    /// </summary>
    [Required]
    public double UpToLb { get; set; }

    [Required]
    public decimal Usd { get; set; }
}

/// <summary>
/// <c>Cabin:Clean</c>: how often a pax aircraft should be cleaned between flights, the comfort a
/// client loses per flight without one (at most <c>ComfortMax</c>), and what a turn clean costs by class.
/// </summary>
public sealed class CleanOptions
{
    /// <summary>So many flights without a clean in between and one is due.</summary>
    [Required]
    public int DueAfterFlights { get; set; }

    /// <summary>What each flight without a clean costs a client in comfort.</summary>
    [Required]
    public double ComfortPerFlight { get; set; }

    /// <summary>The most comfort any one aircraft can lose this way.</summary>
    [Required]
    public double ComfortMax { get; set; }

    /// <summary>
    /// Keys are aircraft-class names.
    /// </summary>
    [Required]
    public Dictionary<string, decimal> TurnCleanUsdByClass { get; set; } = new();

    /// <summary>Tiers to which cleanliness doesn't apply.</summary>
    [Required]
    public List<string> NotAtTiers { get; set; } = [];
}

/// <summary>
/// <c>Cabin:Effects</c>: what meeting, partly meeting or missing a request does for a client's
/// loyalty, and what all met or many missed requests do to the company's reputation.
/// </summary>
public sealed class RequestEffectOptions
{
    /// <summary>
    /// Loyalty change when a request is fully met.
    /// </summary>
    [Required]
    public double MetLoyalty { get; set; }

    [Required]
    public double PartLoyalty { get; set; }

    /// <summary>
    /// Loyalty change per missed request, bounded by MaxMissedLoyalty below.
    /// </summary>
    [Required]
    public double MissedLoyalty { get; set; }

    [Required]
    public double MaxMissedLoyalty { get; set; }

    [Required]
    public double AllMetReputation { get; set; }

    /// <summary>
    /// The fewest requests a trip must carry for the all-met reputation change to apply.
    /// </summary>
    [Required]
    public int AllMetMinRequests { get; set; }

    /// <summary>
    /// The share of missed requests, in percent, at which ManyMissedReputation applies.
    /// </summary>
    [Required]
    public double ManyMissedPercent { get; set; }

    [Required]
    public double ManyMissedReputation { get; set; }
}
