/*
 * Checks simulation settings section by section and returns each problem as a readable line that
 * names the setting's path. Problems takes a section name and its options object. The name picks
 * dotted paths from Ranges, which Resolve walks by reflection, with * fanning out over dictionary
 * entries, and RangeProblem tests each result as a [low, high] pair. The options' runtime type
 * then picks rule checks, and Alpha50Problems adds further rules for more types. CrossProblems
 * stands apart: it compares the charter and crew sections' augmented-crew settings, so both
 * sections must be passed to it together.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.JetCards;
using BelveRo.Core.Management;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Ramp;
using BelveRo.Core.Reputation;

namespace BelveRo.Core.Economy;

/// <summary>
/// The checks on the option sections: the two-value ranges each section lists in <see cref="Ranges"/>,
/// and the rules that read several settings of a section, or two sections, together.
/// </summary>
public static class OptionChecks
{
    /// <summary>Whether a key names a class's rate the record carries.</summary>
    private static bool IsClass(string key) =>
        Enum.GetValues<AircraftClass>().Any(c => ClassProfiles.RateKey(c) == key);

    /// <summary>The further rules, each against the options it belongs to.</summary>
    private static IEnumerable<string> Alpha50Problems(object options)
    {
        // Several cases pass only a subsection to their check, so those messages start at the
        // subsection's name, such as "WordOfMouth" or "Loyalty", and not at the section's.
        switch (options)
        {
            case CharterOptions o: return ChartersProblems(o);
            case CrewOptions o: return CrewProblems(o);
            case ClientLifeOptions o: return WordOfMouthProblems(o.WordOfMouth);
            case ClientContactsOptions o: return AssistantProblems(o.Assistant);
            case AccountsOptions o: return NetworkProblems(o.Networks);
            case FacilityOptions o: return LoyaltyProblems(o.Loyalty);
            // When a guard is false, the case doesn't match and control falls to default, so a
            // valid class or a ramp within its limit yields no problems.
            case FleetOptions o when !IsClass(o.Starter.MaxClass): return [$"Starter.MaxClass: {o.Starter.MaxClass} isn't a class"];
            // For example, MarshallerReserve 3 plus ConeReserve 2 against MaxPerSession 5 passes,
            // since 5 is not over 5; reserves of 3 and 3 give 6 and are reported.
            case RampTrafficOptions o when o.MarshallerReserve + o.ConeReserve > o.MaxPerSession:
                return ["MarshallerReserve and ConeReserve: together at most MaxPerSession"];
            // Options of any other type have no further rules, which lets Problems call this for
            // every section.
            default: return [];
        }
    }

    /// <summary>The checks that read two sections together: the long-haul crew rule must follow the flight crew's.</summary>
    public static IReadOnlyList<string> CrossProblems(CharterOptions charters, CrewOptions crew)
    {
        // The price side and the duty side describe the same augmented crew, so every field they
        // share must agree; otherwise a long-haul trip would be priced for one crew size and flown
        // under another's limits.
        var problems = new List<string>();
        var price = charters.LongHaul.AugmentedCrew;
        var duty = crew.Ai.Duty.Augmented;
        // When both sides are off, their hours and classes are never used, so nothing is compared.
        if (!price.Enabled && !duty.Enabled) return problems;
        // With exactly one side on, this problem is reported, and the comparisons below still run
        // to show any other mismatch.
        if (price.Enabled != duty.Enabled)
            problems.Add("Charters.LongHaul.AugmentedCrew.Enabled: it must match Crew.Ai.Duty.Augmented.Enabled");
        if (price.FromBlockHours != duty.FromFlightHours || price.FourPilotsFromBlockHours != duty.FourPilotsFromFlightHours)
            problems.Add("Charters.LongHaul.AugmentedCrew: FromBlockHours and FourPilotsFromBlockHours must equal Crew.Ai.Duty.Augmented's flight hours");
        // Only the last value of AloftHours is compared, and an empty array skips the check. For
        // example, AloftHours [14, 16] needs MaxBlockHours 16.
        if (duty.AloftHours.Length > 0 && price.MaxBlockHours != duty.AloftHours[^1])
            problems.Add("Charters.LongHaul.AugmentedCrew.MaxBlockHours: it must equal Crew.Ai.Duty.Augmented.AloftHours' last value");
        // Both lists are sorted before comparing, so order doesn't matter, but duplicates do: [A,
        // A, B] doesn't equal [A, B].
        if (!price.Classes.Order().SequenceEqual(duty.Classes.Order()))
            problems.Add("Charters.LongHaul.AugmentedCrew.Classes: they must be Crew.Ai.Duty.Augmented.Classes");
        return problems;
    }

    private static IEnumerable<string> ChartersProblems(CharterOptions o)
    {
        var h = o.LongHaul;
        // Each dictionary key must be a rate key of a class. The entry's own limits are checked
        // even when the key is unknown, so one entry can give several lines.
        foreach (var (key, c) in h.Classes)
        {
            if (!IsClass(key)) yield return $"LongHaul.Classes: {key} isn't a class";
            // Both bounds are inclusive: Percent 0 and Percent 100 pass, while -1 and 101 are
            // reported.
            if (c.Percent is < 0 or > 100) yield return $"LongHaul.Classes.{key}.Percent: it must be from 0 to 100";
            if (c.MinNm < 0) yield return $"LongHaul.Classes.{key}.MinNm: it must be 0 or more";
        }
        foreach (var (key, c) in h.FuelStopClasses)
        {
            if (!IsClass(key)) yield return $"LongHaul.FuelStopClasses: {key} isn't a class";
            if (c.Percent is < 0 or > 100) yield return $"LongHaul.FuelStopClasses.{key}.Percent: it must be from 0 to 100";
            if (c.MaxStops < 1) yield return $"LongHaul.FuelStopClasses.{key}.MaxStops: it must be 1 or more";
        }
        foreach (var key in h.RestStopClasses.Where(k => !IsClass(k)))
            yield return $"LongHaul.RestStopClasses: {key} isn't a class";
        if (!IsClass(h.TwoPilotsFromClass)) yield return $"LongHaul.TwoPilotsFromClass: {h.TwoPilotsFromClass} isn't a class";
        if (!IsClass(h.CrossContinentFromClass)) yield return $"LongHaul.CrossContinentFromClass: {h.CrossContinentFromClass} isn't a class";
        // Any non-empty list matches, and only its first value is tested. Length and order are
        // tested through the "LongHaul.CrewDayFlightHours" entry in Ranges.
        if (h.CrewDayFlightHours is [var flying, ..] && flying <= 0) yield return "LongHaul.CrewDayFlightHours: they must be over 0";
        if (h.StopGroundMinutes < 0 || h.StopBilledHours < 0 || h.RestTurnMinutes < 0)
            yield return "LongHaul: StopGroundMinutes, StopBilledHours and RestTurnMinutes must be 0 or more";
        // Negating "over 0", rather than testing "0 or less", also reports NaN where the value is
        // floating point, since every comparison with NaN is false. The same form is used
        // throughout.
        if (!(h.RestHours > 0)) yield return "LongHaul.RestHours: it must be over 0";
        if (!(h.BandStartFactor > 0) || !(h.BandReachFactor > 0)) yield return "LongHaul: BandStartFactor and BandReachFactor must be over 0";
        if (h.RouteSearches < 1) yield return "LongHaul.RouteSearches: it must be 1 or more";
        if (h.RouteCacheSize < 0) yield return "LongHaul.RouteCacheSize: it must be 0 or more";
        var price = h.AugmentedCrew;
        if (price.Enabled)
        {
            // The three hour marks must rise without gaps; for example, 8, 12, 16 pass, 12, 8, 16
            // fail, and equal marks such as 12, 12, 12 pass.
            if (!(price.FromBlockHours > 0) || !(price.FromBlockHours <= price.FourPilotsFromBlockHours)
                || !(price.FourPilotsFromBlockHours <= price.MaxBlockHours))
                yield return "LongHaul.AugmentedCrew: it needs 0 < FromBlockHours <= FourPilotsFromBlockHours <= MaxBlockHours";
            if (price.ReliefPilotDayUsd < 0 || price.NightUsd < 0) yield return "LongHaul.AugmentedCrew: ReliefPilotDayUsd and NightUsd must be 0 or more";
        }
        var q = o.Itineraries.QuickStops;
        if (q.Enabled)
        {
            // A disabled QuickStops block is never checked, so it may hold any values.
            if (!IsClass(q.FromClass)) yield return $"Itineraries.QuickStops.FromClass: {q.FromClass} isn't a class";
            if (!IsClass(q.ToClass)) yield return $"Itineraries.QuickStops.ToClass: {q.ToClass} isn't a class";
            // The order test runs only when both keys name classes, so an unknown key gives its
            // own line and isn't also passed to FromRateKey.
            if (IsClass(q.FromClass) && IsClass(q.ToClass) && ClassProfiles.FromRateKey(q.FromClass) > ClassProfiles.FromRateKey(q.ToClass))
                yield return "Itineraries.QuickStops: FromClass must be at or under ToClass";
            if (q.Percent is < 0 or > 100) yield return "Itineraries.QuickStops.Percent: it must be from 0 to 100";
            // Only an exact two-item list is tested here, by its first value; lists of other
            // lengths are reported through the "Itineraries.QuickStops.Legs" entry in Ranges.
            if (q.Legs is [var smallest, _] && smallest < 2) yield return "Itineraries.QuickStops.Legs: a day has 2 legs or more";
            if (q.StopMinutes is [var dwell, _] && dwell < 0) yield return "Itineraries.QuickStops.StopMinutes: they must be 0 or more";
            if (!(q.MaxLeadHours > 0) || !(q.MaxLegBlockHours > 0)) yield return "Itineraries.QuickStops: MaxLeadHours and MaxLegBlockHours must be over 0";
            if (q.ReturnHomePercent is < 0 or > 100) yield return "Itineraries.QuickStops.ReturnHomePercent: it must be from 0 to 100";
            if (q.PremiumPercent < 0) yield return "Itineraries.QuickStops.PremiumPercent: it must be 0 or more";
        }
        var m = o.Market;
        // The message treats 0 as a single pass, so only negative values are rejected.
        if (m.JobsPerPass < 0) yield return "Market.JobsPerPass: it must be 0 (one pass) or more";
        var ad = m.AirportDemand;
        if (ad.Enabled)
        {
            // MaxTargetFactor has a floor of 0.25, not 0; as a negated test, NaN is reported as
            // well.
            if (!(ad.MaxTargetFactor >= 0.25))
                yield return "Market.AirportDemand.MaxTargetFactor: it must be 0.25 or more";
            if (ad.MinGaFactor is < 0 or > 1) yield return "Market.AirportDemand.MinGaFactor: it must be from 0 to 1";
            // This is checked apart from the 0 to 1 range, so MinGaFactor 0.6 with MaxTargetFactor
            // 0.5 is reported here even though each value lies within its own range.
            if (ad.MinGaFactor > ad.MaxTargetFactor) yield return "Market.AirportDemand.MinGaFactor: it must be at most MaxTargetFactor";
            if (ad.GaItinerantShare is < 0 or > 1) yield return "Market.AirportDemand.GaItinerantShare: it must be from 0 to 1";
            if (!(ad.HubAirCarrierOps > 0) || !(ad.AirTaxiPerBasedJet > 0))
                yield return "Market.AirportDemand: HubAirCarrierOps and AirTaxiPerBasedJet must be over 0";
            if (ad.HubAirTaxiFactor < 0) yield return "Market.AirportDemand.HubAirTaxiFactor: it must be 0 or more";
            // One line covers both rules. For example, MinBasedJets 5 with FullGaFromBasedJets 3
            // is reported, and so is MinBasedJets -1.
            if (ad.MinBasedJets < 0 || ad.FullGaFromBasedJets < ad.MinBasedJets)
                yield return "Market.AirportDemand: MinBasedJets must be 0 or more and FullGaFromBasedJets at least MinBasedJets";
            if (ad.MaxLossPercent is < 0 or > 100) yield return "Market.AirportDemand.MaxLossPercent: it must be from 0 to 100";
            if (!ad.TafPageUrl.StartsWith("https://", StringComparison.Ordinal) || !ad.StatCanTableUrl.StartsWith("https://", StringComparison.Ordinal))
                yield return "Market.AirportDemand: TafPageUrl and StatCanTableUrl must be https";
            // AdsbBand is checked only when Adsb is on.
            if (ad.Adsb && !(ad.AdsbBand >= 1)) yield return "Market.AirportDemand.AdsbBand: it must be 1 or more";
        }
        var stays = o.Rhythm.Seasons.Stays;
        if (stays.Enabled)
        {
            if (stays.LocalHopPercent is < 0 or > 100) yield return "Rhythm.Seasons.Stays.LocalHopPercent: it must be from 0 to 100";
            if (!(stays.LocalHopNm > 0)) yield return "Rhythm.Seasons.Stays.LocalHopNm: it must be over 0";
            if (stays.InSeasonNamed < 0) yield return "Rhythm.Seasons.Stays.InSeasonNamed: it must be 0 or more";
        }
    }

    private static IEnumerable<string> CrewProblems(CrewOptions o)
    {
        // QueueLeadHours is checked even when augmented duty is off, so it sits before the early
        // exit.
        if (!(o.Ai.QueueLeadHours > 0)) yield return "Ai.QueueLeadHours: it must be over 0";
        var d = o.Ai.Duty.Augmented;
        // With augmented duty off, none of its hours are read, so nothing after this point is
        // reported.
        if (!d.Enabled) yield break;
        if (!(d.FromFlightHours > 0) || !(d.FromFlightHours <= d.FourPilotsFromFlightHours))
            yield return "Ai.Duty.Augmented: it needs 0 < FromFlightHours <= FourPilotsFromFlightHours";
        // Only an exact two-item AloftHours is tested, and only its first value; for example, [12,
        // 16] with FourPilotsFromFlightHours 14 is reported, since 12 is under 14.
        if (d.AloftHours is [var two, _] && two < d.FourPilotsFromFlightHours)
            yield return "Ai.Duty.Augmented.AloftHours: three pilots' limit must be at least FourPilotsFromFlightHours";
        // Both lists must have exactly two items for this to run, and only their first values are
        // compared: duty [13, 18] against aloft [14, 16] is reported.
        if (d.DutyHours is [var dutyTwo, _] && d.AloftHours is [var aloftTwo, _] && dutyTwo < aloftTwo)
            yield return "Ai.Duty.Augmented.DutyHours: each must be at least its AloftHours";
        // Any one failing rest rule gives the same single line.
        if (!(d.RestBeforeHours > 0) || !(d.RestAfterHours > 0) || !(d.OverRestHours >= d.RestAfterHours) || d.OverRestAfterMinutes < 0)
            yield return "Ai.Duty.Augmented: the rests must be over 0, OverRestHours at least RestAfterHours, and OverRestAfterMinutes 0 or more";
    }

    private static IEnumerable<string> WordOfMouthProblems(WordOfMouthOptions o)
    {
        if (!o.Enabled) yield break;
        // The comfort marks must read 0 <= BadMaxComfort < GreatMinComfort <= PerfectComfort; for
        // example, 2, 4, 5 pass, and 3, 3, 5 fail because bad and great may not meet.
        if (!(o.BadMaxComfort < o.GreatMinComfort) || !(o.GreatMinComfort <= o.PerfectComfort) || !(o.BadMaxComfort >= 0))
            yield return "WordOfMouth: it needs 0 <= BadMaxComfort < GreatMinComfort <= PerfectComfort";
        if (o.TwoReferralsFromLoyalty is < 0 or > 100) yield return "WordOfMouth.TwoReferralsFromLoyalty: it must be from 0 to 100";
        // Only an exact two-item list is tested here, by its first value; count and order come
        // from the "WordOfMouth.ContactLoyaltyLoss" entry in Ranges.
        if (o.ContactLoyaltyLoss is [var low, _] && low < 0) yield return "WordOfMouth.ContactLoyaltyLoss: it must be 0 or more";
        if (o.SecondReferralAfterDays < 0 || !(o.HeardBadDays > 0)) yield return "WordOfMouth: SecondReferralAfterDays 0 or more, and HeardBadDays over 0";
        if (o.HeardBadReferralPercent is < 0 or > 100) yield return "WordOfMouth.HeardBadReferralPercent: it must be from 0 to 100";
        if (o.PublicPerDay < 0 || o.PublicWeight is < 0 or > 100 || o.LongHaulStops < 0)
            yield return "WordOfMouth: PublicPerDay and LongHaulStops 0 or more, PublicWeight from 0 to 100";
    }

    private static IEnumerable<string> AssistantProblems(AssistantOptions o)
    {
        if (!o.Enabled) yield break;
        if (o.ReplyMinutes is [var low, _] && low < 0) yield return "Assistant.ReplyMinutes: they must be 0 or more";
        // Four rules share one line, so the message doesn't say which one failed.
        if (o.Plans.CooldownDays < 0 || o.Plans.HorizonDays < 1 || !(o.Plans.FirstCallHours > 0) || o.Prefers.CooldownDays < 0)
            yield return "Assistant: the asks' cooldowns 0 or more, Plans.HorizonDays 1 or more and Plans.FirstCallHours over 0";
        var d = o.DayBefore;
        if (d.Percent is < 0 or > 100 || d.PartyPercent is < 0 or > 100) yield return "Assistant.DayBefore: Percent and PartyPercent from 0 to 100";
        // The ask window runs from FromHours down to ToHours before the trip, so FromHours must be
        // the larger; for example, 30 to 18 passes and 18 to 30 fails.
        if (!(d.FromHours > d.ToHours) || !(d.ToHours >= 0) || !(d.AnswerHours > 0))
            yield return "Assistant.DayBefore: it needs FromHours over ToHours (0 or more) and AnswerHours over 0";
        var q = o.Quote;
        if (q.LoyaltyFrom is < 0 or > 100 || q.WeeklyPercent is < 0 or > 100) yield return "Assistant.Quote: LoyaltyFrom and WeeklyPercent from 0 to 100";
        if (!(q.MinPercent > 0) || !(q.MinPercent <= q.MaxPercent)) yield return "Assistant.Quote: it needs 0 < MinPercent <= MaxPercent";
        if (q.LeadDays is [var lead, _] && lead < 0) yield return "Assistant.Quote.LeadDays: they must be 0 or more";
        if (!(q.AnswerHours > 0)) yield return "Assistant.Quote.AnswerHours: it must be over 0";
        // Each bad entry gives its own line; an empty band name shows as ''.
        foreach (var (band, usd) in o.Thanks.UsdByBand)
            if (band.Length == 0 || usd < 0) yield return $"Assistant.Thanks.UsdByBand: '{band}' needs a name and 0 or more";
        if (o.Thanks.CooldownDays < 0 || o.Thanks.MaxPoints < 0) yield return "Assistant.Thanks: CooldownDays and MaxPoints 0 or more";
    }

    private static IEnumerable<string> NetworkProblems(FirmNetworkOptions o)
    {
        if (!o.Enabled) yield break;
        if (o.Count < 0) yield return "Networks.Count: it must be 0 or more";
        // Only an exact two-item Offices list is tested; its order is checked through the
        // "Networks.Offices" entry in Ranges. For example, [2, 6] with MaxOffices 5 is reported.
        if (o.Offices is [var few, var more] && (few < 2 || more > o.MaxOffices))
            yield return "Networks.Offices: a network has 2 offices or more, and at most MaxOffices";
        if (o.TravellersPerOffice < 1 || o.VisitsPerYear < 0 || o.GlobalAccountFrom < 1)
            yield return "Networks: TravellersPerOffice and GlobalAccountFrom 1 or more, VisitsPerYear 0 or more";
        if (!(o.OpeningEveryYears > 0) || !(o.GlobalFirstHours > 0)) yield return "Networks: OpeningEveryYears and GlobalFirstHours must be over 0";
        // Industries are needed only when networks exist, so Count 0 with no industries passes.
        if (o.Count > 0 && o.Industries.Count == 0) yield return "Networks.Industries: a network needs industries";
    }

    private static IEnumerable<string> LoyaltyProblems(FboLoyaltyOptions o)
    {
        if (!o.Enabled) yield break;
        if (o.WindowMonths < 1) yield return "Loyalty.WindowMonths: it must be 1 or more";
        // The tiers must rise strictly from 1; for example, 1, 3, 6 pass, and 1, 3, 3 fail.
        if (o.RegularFrom < 1 || o.RegularFrom >= o.ValuedFrom || o.ValuedFrom >= o.PreferredFrom)
            yield return "Loyalty: it needs 1 <= RegularFrom < ValuedFrom < PreferredFrom";
        // Zip with Skip(1) pairs each milestone with the next one, so [5, 10, 10] fails on the
        // pair (10, 10). An empty list passes both tests.
        if (o.Milestones.Any(v => v < 1) || o.Milestones.Zip(o.Milestones.Skip(1)).Any(p => p.First >= p.Second))
            yield return "Loyalty.Milestones: they must be 1 or more and rising";
        if (o.FreeCleansPerMonth < 0) yield return "Loyalty.FreeCleansPerMonth: it must be 0 or more";
        if (o.PreferredFuelMarginOffPercent is < 0 or > 100) yield return "Loyalty.PreferredFuelMarginOffPercent: it must be from 0 to 100";
    }

    /// <summary>The ranges, for every section that has them: <c>&lt;section&gt;</c> → dotted paths.</summary>
    public static IReadOnlyDictionary<string, string[]> Ranges { get; } = new Dictionary<string, string[]>
    {
        ["Charters"] = ["PayoutCurve.PremiumNoticeHours", "PayoutCurve.PremiumDeadlineSlackHours",
            "Itineraries.StayHours", "Itineraries.ShortStayHours", "Itineraries.TourLegs", "Itineraries.QuickStops.Legs", "Itineraries.QuickStops.StopMinutes",
            "LongHaul.CrewDayFlightHours", "Freelance.FleetSize", "ReturnLater.StayDays",
            "EmptyLegs.BuyerPax", "Tenders.GroupPax", "Tenders.NpcBidders", "Tenders.NpcReputation",
            "Clients.EventTrips.StayAfterHours",
            "WeatherJobs.StrandedJobsPerHub", "WeatherJobs.StrandedDepartHours", "WeatherJobs.StrandedPax",
            "WeatherJobs.FerryJobsPerStorm", "WeatherJobs.FerryDepartHours", "WeatherJobs.FerrySafeNm",
            "WeatherJobs.DiversionJobs", "WeatherJobs.DiversionNm", "WeatherJobs.DiversionDepartAfterEndHours",
            "WeatherJobs.RecoveryJobs", "WeatherJobs.RecoveryNm", "WeatherJobs.RecoveryDepartHours"],
        ["ClientCancels"] = ["PlansChangedNoticeHours", "RebookDays"],
        ["ClientLives"] = ["Agenda.CheckUpMonths", "Household.Default.Children", "Household.ByArchetype.*.Children"],
        ["Contracts"] = ["TermWeeks", "Season.Weeks", "RenewalRaisePercent", "Shuttle.OutLocalHours", "Shuttle.BackLocalHours"],
        ["Crew"] = ["CandidateDays", "TotalHours", "TypeRatings", "ExperiencePayFactor", "Ai.Duty.Augmented.AloftHours", "Ai.Duty.Augmented.DutyHours"],
        ["ClientLife"] = ["WordOfMouth.ContactLoyaltyLoss"],
        ["ClientContacts"] = ["Assistant.ReplyMinutes", "Assistant.DayBefore.ShiftMinutes", "Assistant.Quote.LeadDays"],
        ["Disruptions"] = ["Events.WaveDepartHours", "Events.WavePax"],
        ["Economy"] = ["Fuel.RepriceDaysRange", "Fuel.SelfServeFactorRange", "Balancing.TargetMarginPercent"],
        ["Facilities"] = ["PriceAdjustRange"],
        ["Fleet"] = ["ListingsPerType", "ListingDays", "ListingAgeYears", "ListingCondition", "AskingPercentOfValue", "FerryHours",
            "FerryBeyondRangeHours", "RentOutRatePercent", "RentOutNpcHoursPerDay"],
        ["Happenings"] = ["ClientLate.Minutes", "CateringLate.Minutes"],
        ["Operators"] = ["SaleAskingPercent", "FoldAskingPercent", "FoundFleetSize", "Ties.RenterDemandFactor"],
        ["Reputation"] = ["DirectBookingPercent", "PilotShareFactorPercent"],
        ["Undercut"] = ["DecideHours"],
        ["Accounts"] = ["MaxTravellers", "BoardTravellers", "OfficeNm", "Networks.Offices"],
        ["Acquisitions"] = ["AnswerHours", "CounterAnswerHours", "ClosingDays", "CounterOddsPercent", "WillingPercentRange"],
    };

    /// <summary>Stands for a path the walk found no property for.</summary>
    private static readonly object NoSetting = new();

    /// <summary>The problems with one section's options: its <see cref="Ranges"/> entries and its checks.</summary>
    public static IReadOnlyList<string> Problems(string section, object options)
    {
        // Range problems come first, then the type's own checks, then Alpha50Problems, so lines
        // come out grouped in that order.
        var problems = new List<string>();
        // A section name missing from Ranges gets no range checks, and its type-based checks below
        // still run.
        if (Ranges.TryGetValue(section, out var ranges))
            foreach (var path in ranges)
                foreach (var (where, value) in Resolve(options, path.Split('.'), 0, ""))
                {
                    // A path can give many values when it holds *, and each is tested and reported
                    // under its own location.
                    var problem = RangeProblem(value);
                    if (problem is not null) problems.Add($"{where}: {problem}");
                }
        // The section string is not used here: the runtime type of options alone picks the checks,
        // and types not listed add nothing.
        switch (options)
        {
            case EconomyOptions o: problems.AddRange(EconomyProblems(o)); break;
            case ReputationOptions o: problems.AddRange(ReputationProblems(o)); break;
            case OperatorOptions o: problems.AddRange(RelationProblems(o.Relations)); break;
            case PassOnOptions o: problems.AddRange(PassOnProblems(o)); break;
            case JetCardOptions o: problems.AddRange(JetCards.JetCards.Problems(o)); break;
            case ManagementOptions o: problems.AddRange(Management.Management.Problems(o)); break;
        }
        // This runs for every options type and adds nothing for types it doesn't know.
        problems.AddRange(Alpha50Problems(options));
        return problems;
    }

    private static IEnumerable<string> PassOnProblems(PassOnOptions o)
    {
        // An empty NoticeHours passes; any other length but two is reported with its count, as in
        // "3 values".
        if (o.NoticeHours is not ([] or [_, _])) yield return $"NoticeHours: {o.NoticeHours.Length} values; it needs two, low first";
        // The order and sign tests below match only two-item arrays, so a wrong length is reported
        // just once, above.
        if (o.NoticeHours is [var low, var high] && high < low) yield return "NoticeHours: its high value is under its low";
        if (o.NoticeHours is [var near, _] && near <= 0) yield return "NoticeHours: its near edge must be over 0";
        foreach (var name in o.ReasonWeights.Keys)
            if (!Enum.TryParse<PassOnReason>(name, out _)) yield return $"ReasonWeights: {name} isn't a reason";
        // An empty weight table passes; a non-empty one must have a positive total, since all
        // zeros leave nothing to pick from.
        if (o.ReasonWeights.Count > 0 && o.ReasonWeights.Values.Sum() <= 0) yield return "ReasonWeights: no weight";
        if (!(o.AnswerHours > 0)) yield return "AnswerHours: it must be over 0";
        if (o.PartnerFirstHours < 0 || o.ThereBeforeHours < 0) yield return "PartnerFirstHours and ThereBeforeHours: 0 or more";
        if (o.MaxOpenPerCompany < 0 || o.MaxPerCompanyPerWeek < 0) yield return "MaxOpenPerCompany and MaxPerCompanyPerWeek: 0 or more";
        if (o.LoyaltyGainFactor < 0 || o.LoyaltyLossFactor < 0) yield return "LoyaltyGainFactor and LoyaltyLossFactor: 0 or more";
    }

    private static IEnumerable<string> RelationProblems(RelationOptions o)
    {
        // The four marks must read in order from rival to partner; for example, -60, -40, 30, 50
        // pass, while a rival band kept up to 30 with a partner band kept down to 30 fails on the
        // strict middle step.
        if (!(o.RivalAt <= o.RivalKeptTo && o.RivalKeptTo < o.PartnerKeptTo && o.PartnerKeptTo <= o.PartnerAt))
            yield return "Relations: the bands must read RivalAt <= RivalKeptTo < PartnerKeptTo <= PartnerAt";
        // Only the outer marks are bounded, because the order rule above keeps the inner two
        // between them.
        if (o.RivalAt < -100 || o.PartnerAt > 100)
            yield return "Relations: the bands must sit within -100 to 100";
        // A poached score must itself lie in the rival band: at or under RivalAt and not below
        // -100.
        if (o.PoachedScore > o.RivalAt || o.PoachedScore < -100)
            yield return $"Relations.{nameof(RelationOptions.PoachedScore)}: it must read Rival (at or under {nameof(RelationOptions.RivalAt)}, from -100)";
        if (!(o.HalfLifeDays > 0)) yield return $"Relations.{nameof(RelationOptions.HalfLifeDays)}: it must be over 0";
        if (o.LateToldShare is not (>= 0 and <= 1)) yield return $"Relations.{nameof(RelationOptions.LateToldShare)}: it must be from 0 to 1";
        if (o.SmallMaxPer30Days < 0) yield return $"Relations.{nameof(RelationOptions.SmallMaxPer30Days)}: it must be 0 or more";
        // TenderMinPer30Days must be 0 or less, the reverse of the other limits.
        if (o.TenderMinPer30Days > 0) yield return $"Relations.{nameof(RelationOptions.TenderMinPer30Days)}: it must be 0 or less";
        // The full set of kinds is needed when relations are on or when any points are given;
        // disabled relations with no points pass.
        if (o.Enabled || o.Points.Count > 0)
            foreach (var kind in RelationKinds.All)
                if (!o.Points.ContainsKey(kind)) yield return $"Relations.{nameof(RelationOptions.Points)}: no points for {kind}";
        // Except yields distinct keys, so each unknown kind is reported once.
        foreach (var kind in o.Points.Keys.Except(RelationKinds.All))
            yield return $"Relations.{nameof(RelationOptions.Points)}: {kind} isn't a kind of the record";
        // Every kind in SmallKinds or TenderKinds needs a points entry; a kind in both lists is
        // reported twice.
        foreach (var kind in o.SmallKinds.Concat(o.TenderKinds))
            if (!o.Points.ContainsKey(kind)) yield return $"Relations: the capped kind {kind} has no points";
        foreach (var name in o.QuotePercent.Keys)
            if (!Enum.TryParse<RelationStanding>(name, out _)) yield return $"Relations.QuotePercent: {name} isn't a standing";
    }

    /// <summary>Every value a dotted path names, paired with its dotted path. <c>*</c> stands for every entry of a dictionary.</summary>
    private static IEnumerable<(string Where, object? Value)> Resolve(object? node, string[] parts, int i, string at)
    {
        // All path parts are used up, so the current node is the value, paired with the path built
        // so far.
        if (i == parts.Length)
        {
            yield return (at, node);
            yield break;
        }
        if (parts[i] == "*")
        {
            // A * over a node that isn't a dictionary yields nothing, so such a path reports no
            // problem at all. Each entry adds [key] to the location; for example,
            // "Household.ByArchetype.*.Children" gives "Household.ByArchetype[Key].Children".
            if (node is System.Collections.IDictionary map)
                foreach (System.Collections.DictionaryEntry entry in map)
                    foreach (var found in Resolve(entry.Value, parts, i + 1, $"{at}[{entry.Key}]"))
                        yield return found;
            yield break;
        }
        // The location is built part by part with dots, with no dot before the first part.
        var where = at.Length == 0 ? parts[i] : at + "." + parts[i];
        // Names match public instance properties in any letter case, so "household" finds
        // Household. A null node finds no property.
        var property = node?.GetType().GetProperty(parts[i],
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        // A missing property, or a null value met before the path ends, ends the walk with the
        // NoSetting marker, which RangeProblem reports as "no such setting".
        if (property is null)
        {
            yield return (where, NoSetting);
            yield break;
        }
        foreach (var found in Resolve(property.GetValue(node), parts, i + 1, where))
            yield return found;
    }

    /// <summary>Null when the value is a two-item <c>[low, high]</c> list with low at or under high; otherwise what is wrong with it.</summary>
    private static string? RangeProblem(object? value)
    {
        // NoSetting is a private new object, so no setting value read from the options can be the
        // same reference.
        if (value == NoSetting) return "no such setting";
        // A single number, or any value that isn't a list, fails here; a null value fails the same
        // way.
        if (value is not System.Collections.IList list) return "not a list of values";
        if (list.Count != 2) return $"{list.Count} values; it needs two, low first";
        // The first item compares itself to the second; for example, [8, 4] gives 8.CompareTo(4) >
        // 0 and is reported, while [4, 4] passes.
        if (list[0] is not IComparable low || low.CompareTo(list[1]) > 0) return "its high value is under its low";
        return null;
    }

    private static IEnumerable<string> EconomyProblems(EconomyOptions o)
    {
        // Every class must have a positive rate under its rate key; keys that name no class aren't
        // examined.
        foreach (var key in Enum.GetValues<AircraftClass>().Select(ClassProfiles.RateKey))
            if (!o.CharterRatesPerHour.TryGetValue(key, out var rate) || rate <= 0)
                yield return $"CharterRatesPerHour: no rate for {key}";
        (string Name, decimal Value)[] percents =
        [
            (nameof(EconomyOptions.PeakSurchargePercent), o.PeakSurchargePercent),
            (nameof(EconomyOptions.EmptyLegRatePercent), o.EmptyLegRatePercent),
            (nameof(EconomyOptions.ExciseTaxPercent), o.ExciseTaxPercent),
            ($"{nameof(EconomyOptions.UpgradeBonus)}.{nameof(UpgradeBonusOptions.ClientPercent)}", (decimal)o.UpgradeBonus.ClientPercent),
            ($"{nameof(EconomyOptions.UpgradeBonus)}.{nameof(UpgradeBonusOptions.PercentPerClass)}", o.UpgradeBonus.PercentPerClass),
            ($"{nameof(EconomyOptions.UpgradeBonus)}.{nameof(UpgradeBonusOptions.MaxPercent)}", o.UpgradeBonus.MaxPercent),
            ($"{nameof(EconomyOptions.Penalties)}.{nameof(PenaltyOptions.AlternatePercent)}", o.Penalties.AlternatePercent),
            ($"{nameof(EconomyOptions.Penalties)}.{nameof(PenaltyOptions.DiversionPercent)}", o.Penalties.DiversionPercent),
            ($"{nameof(EconomyOptions.Penalties)}.{nameof(PenaltyOptions.CancelAfterIntermediateLandingPercent)}", o.Penalties.CancelAfterIntermediateLandingPercent),
            ($"{nameof(EconomyOptions.Penalties)}.{nameof(PenaltyOptions.RecoveryCostPercent)}", o.Penalties.RecoveryCostPercent),
            ($"{nameof(EconomyOptions.Penalties)}.{nameof(PenaltyOptions.LateBeyondCutoffPercent)}", o.Penalties.LateBeyondCutoffPercent),
        ];
        // Both ends are inclusive. Invariant formatting keeps the decimal point the same on every
        // culture, so 100.5 is always written that way.
        foreach (var (name, value) in percents)
            if (value < 0 || value > 100) yield return FormattableString.Invariant($"{name}: {value} is outside 0 to 100");
        // Each fee tier is checked on its own, so two bad tiers give two lines.
        foreach (var tier in o.Penalties.CancellationFees)
            if (tier.FeePercent < 0 || tier.FeePercent > 100)
                yield return FormattableString.Invariant($"{nameof(EconomyOptions.Penalties)}.{nameof(PenaltyOptions.CancellationFees)}: a fee of {tier.FeePercent}% is outside 0 to 100");
    }

    private static IEnumerable<string> ReputationProblems(ReputationOptions o)
    {
        // A null Upgrade is reported as part of the same PerClass and Max line.
        if (o.Upgrade is null || o.Upgrade.PerClass < 0 || o.Upgrade.Max < 0 || o.Upgrade.Max < o.Upgrade.PerClass)
            yield return $"{nameof(ReputationOptions.Upgrade)}: {nameof(UpgradeLoyaltyOptions.PerClass)} and {nameof(UpgradeLoyaltyOptions.Max)} must be 0 or more, {nameof(UpgradeLoyaltyOptions.Max)} at least {nameof(UpgradeLoyaltyOptions.PerClass)}";
        // MinComfort is bounded on both sides, from 0 to 5, while EveryDays only needs to be 0 or
        // more.
        if (o.Upgrade is not null && (o.Upgrade.MinComfort is < 0 or > 5 || o.Upgrade.EveryDays < 0))
            yield return $"{nameof(ReputationOptions.Upgrade)}: {nameof(UpgradeLoyaltyOptions.MinComfort)} from 0 to 5, {nameof(UpgradeLoyaltyOptions.EveryDays)} 0 or more";
        // Length is checked only when enabled. IsFinite catches NaN and infinity, which the plain
        // comparisons before it would let pass.
        if (o.Length.Enabled && (o.Length.FromHours < 0 || o.Length.PerHour < 0 || o.Length.Max < 1
                                 || !double.IsFinite(o.Length.FromHours) || !double.IsFinite(o.Length.PerHour) || !double.IsFinite(o.Length.Max)))
            yield return $"{nameof(ReputationOptions.Length)}: {nameof(LengthLoyaltyOptions.FromHours)} and {nameof(LengthLoyaltyOptions.PerHour)} must be 0 or more, {nameof(LengthLoyaltyOptions.Max)} 1 or more, each a finite number";
        // A higher step must give at least what the one under it gives, and two steps at one score make no ladder.
        // The ladder may be written in any order, so it is sorted first.
        var ladder = o.Comfort.Ladder.OrderBy(s => s.AtLeastShown).ToList();
        // After sorting, a repeated AtLeastShown shows up as fewer distinct scores than steps.
        if (ladder.Select(s => s.AtLeastShown).Distinct().Count() != ladder.Count)
            yield return $"{nameof(ReputationOptions.Comfort)}.{nameof(ComfortOptions.Ladder)}: two steps at the same score";
        // Neighbours are compared after sorting; for example, steps at 3 giving reputation 5 and
        // at 4 giving 4 are reported, since the higher step gives less.
        for (var i = 1; i < ladder.Count; i++)
            if (ladder[i].Reputation < ladder[i - 1].Reputation || ladder[i].Loyalty < ladder[i - 1].Loyalty)
                yield return FormattableString.Invariant($"{nameof(ReputationOptions.Comfort)}.{nameof(ComfortOptions.Ladder)}: the step from {ladder[i].AtLeastShown} gives less than the one from {ladder[i - 1].AtLeastShown}");
        // Each band's share must lie from zero to one, and two bands from one standing make no curve.
        foreach (var band in o.GainBands)
            if (double.IsNaN(band.Share) || band.Share < 0 || band.Share > 1)
                yield return FormattableString.Invariant($"{nameof(ReputationOptions.GainBands)}: the band from {band.From} has a share of {band.Share}, outside 0 to 1");
        // A repeated From is reported once, however many bands share it.
        if (o.GainBands.Select(b => b.From).Distinct().Count() != o.GainBands.Count)
            yield return $"{nameof(ReputationOptions.GainBands)}: two bands from the same standing";
    }
}
