/*
 * Holds what a player operator has built and how it scores, plus the configured price and effect
 * of each level. FboScores keeps the five scores and turns them into semicolon-separated text, and
 * Parse reads that text back in the same order. FboOfferings records levels and on/off switches,
 * and the int levels are documented as indexes into the matching lists of FboOfferingOptions.
 * FboLevelOptions holds the costs and effect for one level.
 */
using System.Globalization;

namespace BelveRo.Core.Facilities;

/// <summary>
/// A player operator's five scores on a 1 to 5 scale, so ours and a real operator's weigh
/// the same.
/// </summary>
public sealed record FboScores(
    double LineService,
    double PassengerAmenities,
    double PilotAmenities,
    double Facilities,
    double Csrs)
{
    /// <summary>The average the league and the pilot read.</summary>
    public double Overall => Math.Round((LineService + PassengerAmenities + PilotAmenities + Facilities + Csrs) / 5.0, 1);

    /// <summary>Five values, `;`-separated, three decimals (round-trips a score exactly).</summary>
    public string ToText()
    {
        // This order is fixed, and Parse maps the parts back to the constructor in the same order.
        double[] v = [LineService, PassengerAmenities, PilotAmenities, Facilities, Csrs];
        // The invariant culture always writes "." as the decimal point, so a locale's comma can
        // never collide with ";". Rounding to three places means 3.14159 is written as "3.142" and
        // reads back as 3.142.
        return string.Join(';', v.Select(x => Math.Round(x, 3).ToString(CultureInfo.InvariantCulture)));
    }

    /// <summary>The inverse of <see cref="ToText"/>; null on anything malformed or not 5 values.</summary>
    public static FboScores? Parse(string? text)
    {
        // A null text leaves parts null, and the pattern below rejects it. An empty string splits
        // into one part and is rejected too.
        var parts = text?.Split(';');
        // A trailing ";" produces a sixth, empty part, so "1;2;3;4;5;" returns null.
        if (parts is not { Length: 5 }) return null;
        // The values are copied into the record before returning, so the stack buffer never
        // escapes the method.
        Span<double> v = stackalloc double[5];
        for (int i = 0; i < 5; i++)
            if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
        return new FboScores(v[0], v[1], v[2], v[3], v[4]);
    }
}

/// <summary>
/// What a player operator has built. Int fields are plain levels: 0 absent, 1 basic,
/// 2 premium (big premium for the lounge). ConferenceRoom, Concierge, CrewLounge and Customs are on/off.
/// </summary>
public sealed record FboOfferings
{
    public int Lounge { get; set; }                 // 0=Absent, 1=Lounge, 2=BigPremiumLounge
    public bool ConferenceRoom { get; set; }
    public bool Concierge { get; set; }
    public bool CrewLounge { get; set; }
    /// <summary>
    /// This is a plain count, and nothing in this record bounds it.
    /// </summary>
    public int CrewCars { get; set; }
    public int LineCrew { get; set; }               // 0=Outsourced, 1=Partial, 2=Regular, 3=Heavy
    public int CsrHours { get; set; }               // 0=Remote, 1=Time, 2=All-day
    public int Upkeep { get; set; }                 // 0=Contract, 1=Simple, 2=Standard, 3=Premium, 4=Highest
    public bool Customs { get; set; }

    /// <summary>
    /// Each access returns a new instance with every level at 0 and every switch off, so changing
    /// one copy never affects another.
    /// </summary>
    public static FboOfferings Standard => new();
}

/// <summary>One level's prices and effect.</summary>
public sealed class FboLevelOptions
{
    public string Name { get; set; } = "";
    public decimal UpfrontUsd { get; set; }             // one-time, paid into infrastructure
    public decimal MonthlyUsd { get; set; }             // recurring, flat (small entries)
    public double MonthlyPercentOfBase { get; set; }    // recurring, as a share of the base monthly floor (large entries)
    public double Score { get; set; }                   // its value on the 1-5 scale
    public bool OpenAllNight { get; set; }              // CSR hours only: around the clock
    public double CapacityOfFairShare { get; set; }     // line crew only: share of a fair share of movements
}

/// <summary>
/// A startup operator's cost and score, and what its commitments mean.
/// </summary>
public sealed class FboOfferingOptions
{
    /// <summary>
    /// Only Enabled has a non-zero default; the numeric settings stay zero until configured.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public double PilotBaseScore { get; set; }
    public int MaxCrewCars { get; set; }
    public double AttractionPerPoint { get; set; }
    public double NpcSpread { get; set; }

    /// <summary>Indexed by lounge level: 0 Absent, 1 Lounge, 2 Big premium lounge.</summary>
    public List<FboLevelOptions> Lounge { get; set; } = new();
    /// <summary>
    /// These single-level entries start as empty options, with no name, zero cost and zero score.
    /// </summary>
    public FboLevelOptions ConferenceRoom { get; set; } = new();
    public FboLevelOptions Concierge { get; set; } = new();
    public FboLevelOptions CrewLounge { get; set; } = new();
    public FboLevelOptions CrewCar { get; set; } = new();
    /// <summary>Indexed by level: 0 Outsourced, 1 Partial, 2 Regular, 3 Heavy.</summary>
    public List<FboLevelOptions> LineCrew { get; set; } = new();
    /// <summary>Indexed by level: 0 Remote, 1 During business hours, 2 All day.</summary>
    public List<FboLevelOptions> CsrHours { get; set; } = new();
    /// <summary>Indexed by level: 0 Outsourced/Contract Upkeep, 1 Simple, 2 Standard, 3 Premium, 4 Highest standard.</summary>
    public List<FboLevelOptions> Upkeep { get; set; } = new();
    /// <summary>
    /// Customs is on/off in FboOfferings, so it takes one entry rather than a per-level list.
    /// </summary>
    public FboLevelOptions Customs { get; set; } = new();
    /// <summary>
    /// The keys are plain strings compared with the dictionary's default ordinal comparer, so case
    /// matters.
    /// </summary>
    public Dictionary<string, double> NpcScoreByTier { get; set; } = new();
    /// <summary>What each size of package is on a fresh startup, spelled out per lever.</summary>
    public Dictionary<string, FboOfferings> TierDefaults { get; set; } = new();
}
