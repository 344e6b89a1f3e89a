/*
 * Turns an FBO's chosen offerings into five scores from 1 to 5, a monthly running cost and upfront
 * upgrade prices, all read from level tables in FboOfferingOptions. Levels index those tables
 * through At, which never throws. For an owned FBO, ScoresNow chains the steps in order: Offered
 * or CameWith picks the offering, InService holds back a pending line crew change, Scores rates
 * it, and Effective eases any rise in over the ramp. Load and Stretched then cut line service
 * under traffic, and With, UpgradeCost and the name helpers edit one key at a time.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Facilities;

/// <summary>Rules for what an FBO has chosen to do with its building, step by step.</summary>
public static class FboOfferingRules
{
    /// <summary>
    /// These are the strings the per-key methods switch on. Only Level, by throwing, and With, by
    /// checking Keys, reject an unknown key; the others treat it as Upkeep, the crew lounge or an
    /// on/off key.
    /// </summary>
    public const string LoungeKey = "Lounge";
    public const string ConferenceRoomKey = "ConferenceRoom";
    public const string ConciergeKey = "Concierge";
    public const string CrewLoungeKey = "CrewLounge";
    public const string CrewCarsKey = "CrewCars";
    public const string LineCrewKey = "LineCrew";
    public const string CsrHoursKey = "CsrHours";
    public const string UpkeepKey = "Upkeep";
    public const string CustomsKey = "Customs";

    public static IReadOnlyList<string> Keys { get; } =
        [LoungeKey, ConferenceRoomKey, ConciergeKey, CrewLoungeKey, CrewCarsKey, LineCrewKey,
            CsrHoursKey, UpkeepKey, CustomsKey];

    /// <summary>
    /// A lounge table with no levels turns offerings off even when Enabled is set.
    /// </summary>
    public static bool On(FboOfferingOptions o) => o.Enabled && o.Lounge.Count > 0;

    /// <summary>
    /// 5.37 becomes 5 and 2.46 becomes 2.5.
    /// </summary>
    private static double Clamp(double score) => Math.Round(Math.Clamp(score, 1, 5), 1);

    /// <summary>
    /// A level past either end reads the first or last entry, so level 7 in a four-entry table
    /// reads entry 3; an empty table yields a default FboLevelOptions.
    /// </summary>
    private static FboLevelOptions At(List<FboLevelOptions> levels, int index) =>
        levels.Count == 0 ? new FboLevelOptions() : levels[Math.Clamp(index, 0, levels.Count - 1)];

    /// <summary>
    /// Passenger amenities add the conference room and concierge scores to the lounge level, and
    /// pilot amenities add the crew lounge and one CrewCar score per car, up to MaxCrewCars, to
    /// PilotBaseScore. Clamping comes after summing, so lounge 3.5 plus 1 plus 1 scores 5.
    /// </summary>
    public static FboScores Scores(FboOfferings f, FboOfferingOptions o) => new(
        LineService: Clamp(At(o.LineCrew, f.LineCrew).Score),
        PassengerAmenities: Clamp(At(o.Lounge, f.Lounge).Score
            + (f.ConferenceRoom ? o.ConferenceRoom.Score : 0)
            + (f.Concierge ? o.Concierge.Score : 0)),
        PilotAmenities: Clamp(o.PilotBaseScore
            + (f.CrewLounge ? o.CrewLounge.Score : 0)
            + Math.Min(f.CrewCars, o.MaxCrewCars) * o.CrewCar.Score),
        Facilities: Clamp(At(o.Upkeep, f.Upkeep).Score),
        Csrs: Clamp(At(o.CsrHours, f.CsrHours).Score));

    /// <summary>NPC scores that differ by name within a tier.</summary>
    public static FboScores NpcScores(string fboId, FboTier tier, FboOfferingOptions o)
    {
        var surface = o.NpcScoreByTier.GetValueOrDefault(tier.ToString(), 3);
        // Each part gets its own offset from Seeded.Range, keyed by FBO id and part and asked for
        // between minus one and one, times NpcSpread: surface 3, offset 0.4 and spread 0.5 give
        // 3.2.
        double Off(string part) => surface + (double)Seeded.Range(
            $"fbo-score:{fboId}:{part}", decimal.MinusOne, decimal.One) * o.NpcSpread;

        return new FboScores(Clamp(Off("line")), Clamp(Off("passengers")),
            Clamp(Off("pilots")), Clamp(Off("facilities")), Clamp(Off("csrs")));
    }

    /// <summary>What an FBO of this tier comes with when nothing was chosen.</summary>
    public static FboOfferings DefaultsFor(FboTier tier, FboOfferingOptions o) =>
        o.TierDefaults.TryGetValue(tier.ToString(), out var f) ? f with { } : FboOfferings.Standard;

    /// <summary>What the FBO costs to run a month: a share of the tier base plus fixed charges.</summary>
    public static decimal MonthlyCost(decimal tierBase, FboOfferings f, FboOfferingOptions o)
    {
        // Line crew, desk hours and upkeep charge as percentages of the tier base; everything else
        // charges fixed dollars, crew cars per car up to MaxCrewCars.
        var pct = At(o.LineCrew, f.LineCrew).MonthlyPercentOfBase
            + At(o.CsrHours, f.CsrHours).MonthlyPercentOfBase
            + At(o.Upkeep, f.Upkeep).MonthlyPercentOfBase;

        var fixedUsd = At(o.Lounge, f.Lounge).MonthlyUsd
            + (f.ConferenceRoom ? o.ConferenceRoom.MonthlyUsd : 0m)
            + (f.Concierge ? o.Concierge.MonthlyUsd : 0m)
            + (f.CrewLounge ? o.CrewLounge.MonthlyUsd : 0m)
            + Math.Min(f.CrewCars, o.MaxCrewCars) * o.CrewCar.MonthlyUsd
            + (f.Customs ? o.Customs.MonthlyUsd : 0m);

        // Base 10,000 with percentages summing to 25 and fixed charges of 1,500 gives 10,000 ×
        // 1.25 + 1,500 = 14,000, rounded to whole dollars with halves away from zero.
        return Math.Round(tierBase * (1 + (decimal)pct / 100m) + fixedUsd, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>The tier base plus what the chosen offering costs over what the FBO came with; never below the base.</summary>
    public static decimal RunningCost(decimal tierBase, FboOfferings f, FboOfferings cameWith, FboOfferingOptions o) =>
        Math.Max(tierBase, tierBase + MonthlyCost(tierBase, f, o) - MonthlyCost(tierBase, cameWith, o));

    /// <summary>A rise in score eases in over the ramp; a drop applies at once.</summary>
    public static FboScores Effective(FboScores offered, FboScores? from,
        DateTime? changedUtc, DateTime nowUtc, double rampMonths)
    {
        // Without earlier scores, a change time or a positive ramp there is nothing to ease from.
        if (from is null || changedUtc is not { } when || rampMonths <= 0) return offered;
        // r is the share of the ramp elapsed, with a month of 30.4 days, held between 0 and 1 so a
        // change time in the future gives 0.
        var r = Math.Clamp((nowUtc - when).TotalDays / 30.4 / rampMonths, 0, 1);
        // Each score eases on its own, so one can drop at once while another still rises; 2 rising
        // to 4 halfway through the ramp gives 3.
        double One(double to, double was) => to <= was ? to : was + (to - was) * r;

        return new FboScores(
            One(offered.LineService, from.LineService),
            One(offered.PassengerAmenities, from.PassengerAmenities),
            One(offered.PilotAmenities, from.PilotAmenities),
            One(offered.Facilities, from.Facilities),
            One(offered.Csrs, from.Csrs));
    }

    /// <summary>When a rising score finishes ramping in; null if nothing is still rising.</summary>
    public static DateTime? RisingUntil(FboScores offered, FboScores? from,
        DateTime? changedUtc, DateTime nowUtc, double rampMonths)
    {
        if (from is null || changedUtc is not { } when || rampMonths <= 0) return null;
        // Only rises matter, since Effective applies drops at once.
        var rising = offered.LineService > from.LineService
            || offered.PassengerAmenities > from.PassengerAmenities
            || offered.PilotAmenities > from.PilotAmenities
            || offered.Facilities > from.Facilities
            || offered.Csrs > from.Csrs;
        // Uses Effective's 30.4-day month, so this is when r reaches 1.
        var until = when.AddDays(30.4 * rampMonths);

        return rising && until > nowUtc ? until : null;
    }

    /// <summary>Reads one thing off the offering.</summary>
    public static int Level(FboOfferings f, string key) => key switch
    {
        LoungeKey => f.Lounge,
        ConferenceRoomKey => f.ConferenceRoom ? 1 : 0,
        ConciergeKey => f.Concierge ? 1 : 0,
        CrewLoungeKey => f.CrewLounge ? 1 : 0,
        CrewCarsKey => f.CrewCars,
        LineCrewKey => f.LineCrew,
        CsrHoursKey => f.CsrHours,
        UpkeepKey => f.Upkeep,
        CustomsKey => f.Customs ? 1 : 0,
        _ => throw new ArgumentOutOfRangeException(nameof(key), key, "No such offering.")
    };

    /// <summary>Highest level anything here can be set to.</summary>
    public static int MaxLevel(string key, FboOfferingOptions o) => key switch
    {
        LoungeKey => o.Lounge.Count - 1,
        CrewCarsKey => o.MaxCrewCars,
        LineCrewKey => o.LineCrew.Count - 1,
        CsrHoursKey => o.CsrHours.Count - 1,
        UpkeepKey => o.Upkeep.Count - 1,
        _ => 1
    };

    /// <summary>The offering with one thing set; null if the level is off the menu.</summary>
    public static FboOfferings? With(FboOfferings f, string key, int level, FboOfferingOptions o)
    {
        // On/off keys have a maximum of 1, so only 0 and 1 pass; a table key with no levels has a
        // maximum of -1, which every level fails.
        if (!Keys.Contains(key) || level < 0 || level > MaxLevel(key, o)) return null;

        return key switch
        {
            LoungeKey => f with { Lounge = level },
            ConferenceRoomKey => f with { ConferenceRoom = level == 1 },
            ConciergeKey => f with { Concierge = level == 1 },
            CrewLoungeKey => f with { CrewLounge = level == 1 },
            CrewCarsKey => f with { CrewCars = level },
            LineCrewKey => f with { LineCrew = level },
            CsrHoursKey => f with { CsrHours = level },
            CustomsKey => f with { Customs = level == 1 },
            _ => f with { Upkeep = level }
        };
    }

    /// <summary>What moving one thing from one level to another costs.</summary>
    public static decimal UpgradeCost(string key, int from, int to, FboOfferingOptions o)
    {
        // Pays for each level passed through but not the starting one: from 1 to 3 pays for levels
        // 2 and 3.
        decimal Steps(List<FboLevelOptions> levels) =>
            Enumerable.Range(from + 1, to - from).Sum(i => At(levels, i).UpfrontUsd);

        // This must come before Steps runs, because Enumerable.Range throws on a negative count.
        if (to <= from) return 0m;

        // On/off keys pay one upfront price once to exceeds from, whatever the two values are.
        return key switch
        {
            LoungeKey => Steps(o.Lounge),
            LineCrewKey => Steps(o.LineCrew),
            CsrHoursKey => Steps(o.CsrHours),
            UpkeepKey => Steps(o.Upkeep),
            CrewCarsKey => (to - from) * o.CrewCar.UpfrontUsd,
            ConferenceRoomKey => o.ConferenceRoom.UpfrontUsd,
            ConciergeKey => o.Concierge.UpfrontUsd,
            CustomsKey => o.Customs.UpfrontUsd,
            _ => o.CrewLounge.UpfrontUsd
        };
    }

    /// <summary>The display name of one thing.</summary>
    public static string Name(string key) => key switch
    {
        LoungeKey => "Passenger lounge",
        ConferenceRoomKey => "Conference room",
        ConciergeKey => "Concierge",
        CrewLoungeKey => "Crew lounge and snooze room",
        CrewCarsKey => "Crew cars",
        LineCrewKey => "Line crew",
        CsrHoursKey => "Customer service desk",
        CustomsKey => "Customs",
        _ => "Upkeep"
    };

    /// <summary>
    /// Table keys use the level's own name, clamped by At; crew cars show a count, and on/off keys
    /// show Yes for 1 and No otherwise.
    /// </summary>
    public static string LevelName(string key, int level, FboOfferingOptions o) => key switch
    {
        LoungeKey => At(o.Lounge, level).Name,
        LineCrewKey => At(o.LineCrew, level).Name,
        CsrHoursKey => At(o.CsrHours, level).Name,
        UpkeepKey => At(o.Upkeep, level).Name,
        CrewCarsKey => level == 0 ? "None" : $"{level}",
        _ => level == 1 ? "Yes" : "No"
    };

    /// <summary>What the FBO currently offers.</summary>
    public static FboOfferings Offered(OwnedFbo f, FboTier tier, FboOfferingOptions o)
    {
        // Until offerings have been set, the stored fields are ignored.
        if (!f.OfferingsSet) return CameWith(f, tier, o);

        return new FboOfferings
        {
            Lounge = f.Lounge,
            ConferenceRoom = f.ConferenceRoom,
            Concierge = f.Concierge,
            CrewLounge = f.CrewLounge,
            CrewCars = f.CrewCars,
            LineCrew = f.LineCrew,
            CsrHours = f.CsrHours,
            Upkeep = f.Upkeep,
            Customs = f.Customs
        };
    }

    /// <summary>What the FBO was built with, before anyone has chosen.</summary>
    public static FboOfferings CameWith(OwnedFbo f, FboTier tier, FboOfferingOptions o) =>
        f.OpenedNew ? FboOfferings.Standard : DefaultsFor(tier, o);

    /// <summary>The airport as charters find it today.</summary>
    public static FboScores ScoresNow(OwnedFbo f, FboTier tier, DateTime nowUtc, double rampMonths,
        FboOfferingOptions o) =>
        Effective(Scores(InService(f, tier, nowUtc, o), o), FboScores.Parse(f.ScoresFrom),
            f.ScoresChangedUtc, nowUtc, rampMonths);

    /// <summary>How loaded the line crew is: traffic over what the crew can handle; 1 means fully used.</summary>
    public static double Load(double share, double visitsFactor, int fbosAtAirport,
        FboOfferings inService, FboOfferingOptions o)
    {
        // No positive capacity or no FBOs counts as no load rather than dividing by zero.
        var capacity = At(o.LineCrew, inService.LineCrew).CapacityOfFairShare;
        // Share 0.5, visits factor 1.2 and 2 FBOs at capacity 1 give 1.2, that is, 20 percent
        // over.
        return capacity <= 0 || fbosAtAirport <= 0 ? 0 : share * visitsFactor * fbosAtAirport / capacity;
    }

    /// <summary>
    /// Line service under load. Nothing changes at or under full load; above it, line service
    /// drops by the configured points per full overload, never below 1.
    /// </summary>
    public static FboScores Stretched(FboScores s, double load, FboOperationsOptions ops)
    {
        if (load <= 1 || ops.LinePointsPerFullOverload <= 0) return s;

        // 4.0 at load 1.5 with 2 points per overload gives 4.0 − 2 × 0.5 = 3.0.
        return s with
        {
            LineService = Math.Max(1, Math.Round(s.LineService - ops.LinePointsPerFullOverload * (load - 1), 1))
        };
    }

    /// <summary>
    /// What is actually in service. Until a line crew change is ready, the crew stays at the
    /// lower of the old and the new level.
    /// </summary>
    public static FboOfferings InService(OwnedFbo f, FboTier tier, DateTime nowUtc, FboOfferingOptions o)
    {
        var offered = Offered(f, tier, o);

        // While the change is pending, a cut applies at once and a raise waits for
        // LineCrewReadyUtc.
        return f.LineCrewReadyUtc is { } when && nowUtc < when
            ? offered with { LineCrew = Math.Min(f.LineCrewFrom, offered.LineCrew) }
            : offered;
    }

    /// <summary>Whether the desk hours keep the FBO open all night.</summary>
    public static bool OpenAllNight(FboOfferings f, FboOfferingOptions o) =>
        At(o.CsrHours, f.CsrHours).OpenAllNight;

    /// <summary>More attractive FBOs pull more pilots, exponentially in the overall score above 3.</summary>
    public static double AttractionFactor(FboScores s, FboOfferingOptions o) =>
        Math.Exp(o.AttractionPerPoint * (s.Overall - 3));
}
