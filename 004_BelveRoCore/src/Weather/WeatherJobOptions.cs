/*
 * Settings read by WeatherJobs. Every array defaults to empty, and that default has effects. Cone
 * returns null for an empty ConeHours, so InCone falls back to StormRadiusNm. Between reads an
 * empty int range as one and an empty double range as zero hours. A cone is drawn only when
 * ConeHours and ConeRadiiNm have the same length and at least two entries.
 */
namespace BelveRo.Core.Weather;

/// <summary>Options for the weather charters — storm evacuation and recovery.</summary>
public sealed class WeatherJobOptions
{
    /// <summary>
    /// Stranded charters per hub: <c>[minimum, maximum]</c>.
    /// </summary>
    public int[] StrandedJobsPerHub { get; set; } = [];

    /// <summary>Departure offset range (hours past the posting instant), chosen at random per charter.</summary>
    public double[] StrandedDepartHours { get; set; } = [];

    /// <summary>Passengers per stranded charter, chosen at random per charter.</summary>
    public int[] StrandedPax { get; set; } = [];

    /// <summary>Fraction of the quoted fare paid to the assigned operator (0.30 = 30%).</summary>
    public decimal StrandedPayoutPercent { get; set; }

    /// <summary>A hub this far from any disrupted hub posts no stranded charter.</summary>
    public double StrandedMaxNm { get; set; }

    /// <summary>
    /// How far a stranded passenger can be taken.
    /// </summary>
    public double StrandedNearbyNm { get; set; }

    /// <summary>
    /// The strand-out reach's scan floor — only hubs whose longest runway is at
    /// least this many feet are eligible.
    /// </summary>
    public double StrandedNearbyMinRunwayFt { get; set; }

    /// <summary>
    /// Storm classifications the generator treats as threats.
    /// </summary>
    public List<string> StormClassifications { get; set; } = [];

    /// <summary>
    /// A storm's threat radius when no cone is drawn.
    /// </summary>
    public double StormRadiusNm { get; set; }

    /// <summary>
    /// The forward threat zone's reach beyond the published cone radius.
    /// </summary>
    public double ConeReachNm { get; set; }

    /// <summary>Outlook offsets of the threat cone table, in hours from now.</summary>
    public int[] ConeHours { get; set; } = [];

    /// <summary>The forward threat zone's radius at each cone offset — must match <see cref="ConeHours"/>.</summary>
    public double[] ConeRadiiNm { get; set; } = [];

    /// <summary>Hours between forecast circles, at most.</summary>
    public double ConeStepHours { get; set; } = 3;

    /// <summary>
    /// Knots per unit of <see cref="Storm.MovementSpeed"/>.
    /// </summary>
    public double StormSpeedKnotsPerUnit { get; set; } = 1;

    /// <summary>Weights for picking a class from segment ranges (XS/S/M/L).</summary>
    public Dictionary<string, double> ClassWeights { get; set; } = new();

    /// <summary>NHC's active-cyclone list — the source of the advisory cones.</summary>
    public string NhcStormsUrl { get; set; } = "";

    /// <summary>Ferry charters per storm: <c>[minimum, maximum]</c>.</summary>
    public int[] FerryJobsPerStorm { get; set; } = [];

    /// <summary>Departure offset range, in hours, for ferry charters.</summary>
    public double[] FerryDepartHours { get; set; } = [];

    /// <summary>
    /// When drawn through WeatherJobs.Between, a two-element array gives a value between its ends
    /// and any other length gives zero.
    /// </summary>
    public double[] FerrySafeNm { get; set; } = [];

    /// <summary>
    /// When drawn through WeatherJobs.Between, a two-element int array yields a count in that
    /// inclusive range and any other length yields one.
    /// </summary>
    public int[] DiversionJobs { get; set; } = [];
    public double[] DiversionNm { get; set; } = [];
    public double[] DiversionDepartAfterEndHours { get; set; } = [];
    /// <summary>
    /// Make uses this for Diversion charters unless an explicit payout is passed.
    /// </summary>
    public decimal DiversionPayoutPercent { get; set; }

    public double CooldownHours { get; set; }
    /// <summary>
    /// Make subtracts this from the rounded window start. A positive value closes the charter
    /// before its departure window opens, and zero closes it at the window's start.
    /// </summary>
    public double ExpiryBeforeDepartureHours { get; set; }
    public int[] RecoveryJobs { get; set; } = [];
    public double[] RecoveryNm { get; set; } = [];
    public double[] RecoveryDepartHours { get; set; } = [];
    /// <summary>
    /// Make's fallback payout for every kind that is neither stranded nor diversion, including
    /// storm evacuation and recovery.
    /// </summary>
    public decimal FerryPayoutPercent { get; set; }
}
