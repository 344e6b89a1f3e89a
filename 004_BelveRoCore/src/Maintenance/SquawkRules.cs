/*
 * Raises, grades, ages and prices the defects (squawks) a tail shows, and turns the open ones into
 * cabin limits and leg warnings. After a flight, AfterFlight filters the catalogue through
 * Eligible. It raises checks and findings for a crash, a hard or bounced landing and an overspeed,
 * then rolls wear through FlightChance and Draw. Flown adds the line's hours to every open squawk
 * and grounds any flown above its ceiling. HoursNow and Price read those grown hours, so the bill
 * reflects age only after Flown has run. Apply and LegProblems read only open, non-grounding
 * squawks that carry a limit.
 */
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Weather;

namespace BelveRo.Core.Maintenance;

/// <summary>
/// Squawks and inspections: who has a snag, what it grounds, the band a wear is graded into,
/// the hours, the category and the deferral, and the bill.
///
/// Everything here is static: no database, no clock. The caller hands over the log, the tail,
/// the random and the time; what it takes is worked out here.
/// </summary>
public static partial class SquawkRules
{
    // ---- which defects can an aircraft carry --------------------------------

    /// <summary>
    /// The aircraft's family, for which catalogue entries apply. Regional and VVIP jets are jets
    /// unless their type's ICAO is among the listed turboprops.
    /// </summary>
    public static AircraftFamily Family(AircraftType type, IEnumerable<string>? turbopropIcaos = null)
        => type.Class switch
        {
            AircraftClass.PistonSingle or AircraftClass.PistonTwin => AircraftFamily.Piston,
            AircraftClass.Turboprop => AircraftFamily.Turboprop,
            AircraftClass.Regional or AircraftClass.Vvip when turbopropIcaos?.Contains(type.Icao ?? "", StringComparer.OrdinalIgnoreCase) is true
                => AircraftFamily.Turboprop,
            _ => AircraftFamily.Jet,
        };

    // ---- the hours -------------------------------------------------------

    /// <summary>
    /// The chance, in percent, that a flying hour shows a squawk at this wear, before the flying factor:
    /// <see cref="SquawkOptions.ChancePerHourAt100"/> at full condition, doubling every
    /// <see cref="SquawkOptions.DoublingPoints"/> below it, capped at <see cref="SquawkOptions.MaxChancePerHour"/>.
    /// </summary>
    public static double ChancePerHour(double conditionPercent, SquawkOptions o)
    {
        // A MaxChancePerHour of zero or less means no cap of its own, so the percentage is held at
        // 100.
        var cap = o.MaxChancePerHour > 0 ? o.MaxChancePerHour : 100;
        // With no positive doubling step the chance does not grow with wear, and the base rate
        // applies at every condition.
        if (o.DoublingPoints <= 0) return Math.Min(cap, o.ChancePerHourAt100);
        // Strain is the points below full condition. Above 100% it turns negative and is floored
        // at zero on the next line, so the chance never drops below the base rate. For example,
        // base 0.5, DoublingPoints 20 and condition 60 give strain 40, which is 2^2 = 4 times the
        // base, or 2%.
        var strain = 100 - conditionPercent;
        return Math.Min(cap, o.ChancePerHourAt100 * Math.Pow(2, Math.Max(0, strain) / o.DoublingPoints));
    }

    /// <summary>The flying hours per squawk at this wear; infinite where the chance is nothing.</summary>
    public static double HoursPerSquawk(double conditionPercent, SquawkOptions o)
    {
        // This is the reciprocal of the per-hour percentage. At 2% an hour that is 100 / 2 = 50
        // flying hours per squawk.
        var chance = ChancePerHour(conditionPercent, o);
        return chance > 0 ? 100.0 / chance : double.PositiveInfinity;
    }

    /// <summary>
    /// The chance a leg shows up a squawk, at this wear, given its import (<see cref="FlyingFactor"/>):
    /// one in <see cref="HoursPerSquawk"/> per flying hour, with each cycle counting as
    /// <see cref="SquawkOptions.CycleCountsAsHours"/> on top of that.
    /// </summary>
    public static double FlightChance(double hours, int cycles, double conditionPercent, double factor, SquawkOptions o)
    {
        // Each cycle adds CycleCountsAsHours of exposure on top of the flown hours, and negative
        // inputs count as nothing. For example, 1.5 h and 1 cycle at 0.5 give 2 hours of exposure.
        var exposure = Math.Max(0, hours) + Math.Max(0, cycles) * o.CycleCountsAsHours;
        if (exposure <= 0) return 0;

        // The percentage becomes a fraction scaled by the flying factor and clamped to [0, 1], so
        // a negative factor gives no chance. For example, 2% times factor 1.5 is 0.03.
        var perHour = Math.Clamp(ChancePerHour(conditionPercent, o) / 100.0 * Math.Max(0, factor), 0, 1);
        // This is the chance of at least one squawk over the exposure, treating each hour as an
        // independent trial. With 0.03 over 2 hours it is 1 - 0.97^2, about 0.059.
        return 1 - Math.Pow(1 - perHour, exposure);
    }

    // ---- the band ---------------------------------------------------------

    private static double Share(double seconds, double allowance)
        => allowance > 0 && seconds > 0 && seconds <= allowance ? seconds / allowance : 0;

    /// <summary>The band a wear falls in: the topmost whose From it has reached.</summary>
    public static SquawkBand Band(double conditionPercent, SquawkOptions o)
        => o.Bands.Where(b => conditionPercent >= b.From).MaxBy(b => b.From)
           ?? o.Bands.MinBy(b => b.From)
           ?? new SquawkBand { Minor = 100 };

    // ---- the squawk -------------------------------------------------------

    /// <summary>The defects an aircraft can show, from its strip and what is fitted.</summary>
    public static IReadOnlyList<SquawkDefect> Eligible(SquawkTail tail, SquawkOptions o)
    {
        // A tail with no class gets no key. Defects that name classes then never match, and only
        // entries with an empty Classes list, meaning any class, pass. Wi-Fi and galley defects
        // also need the tail to have that fitting.
        var classKey = tail.Class is { } c ? ClassProfiles.RateKey(c) : null;
        return o.Catalogue.Where(d =>
            d.Families.Contains(tail.Family)
            && (d.Classes.Count == 0 || classKey is not null && d.Classes.Contains(classKey))
            && (d.Limit != SquawkLimit.Wifi || tail.HasWifi)
            && (d.Limit != SquawkLimit.Galley || tail.HasGalley)).ToList();
    }

    /// <summary>
    /// The defect a flying hour shows, and the crew's saying so behind an unexplained one: the band
    /// the wear falls in, the flying it is worked out from, and the defect it shows. An unexplained
    /// snag in a system the flying was strained on becomes that cause; anything else stays wear.
    /// </summary>
    public static (SquawkDefect Defect, SquawkCause Cause)? Draw(
        Random random, double conditionPercent, IReadOnlyList<SquawkDefect> eligible,
        FlyingFactor? flying, SquawkOptions o)
    {
        // The band is picked from the current condition. If none has been reached, the lowest band
        // is used, and if there are no bands at all, a minor-only default applies.
        var band = Band(conditionPercent, o);
        // The three tier weights need not add to 100. The roll is taken over their sum.
        var total = band.Minor + band.Moderate + band.NoGo;
        // With no positive weight, the roll runs over 1 and the next line forces Minor.
        var roll = random.NextDouble() * (total > 0 ? total : 1);
        // Each tier's weight is a slice of the roll. With Minor 70, Moderate 25 and NoGo 5, a roll
        // of 80 falls past 70 but under 95, giving Moderate.
        var tier = roll < band.Minor || total <= 0 ? SquawkTier.Minor
            : roll < band.Minor + band.Moderate ? SquawkTier.Moderate : SquawkTier.NoGo;

        // A minor defect that carries a limit is only drawn when the band allows MinorWithLimits.
        // Moderate and no-go defects are taken whatever their limit.
        List<SquawkDefect> Of(SquawkTier t) => eligible.Where(d => d.Tier == t
            && (t != SquawkTier.Minor || band.MinorWithLimits || d.Limit == SquawkLimit.None)).ToList();

        var within = Of(tier);
        // If the drawn tier has no eligible defect, the draw falls back to Minor rather than
        // failing.
        if (within.Count == 0) within = Of(SquawkTier.Minor);
        // Null here means the tail has nothing at all to show. AfterFlight then raises no wear
        // squawk.
        if (within.Count == 0) return null;

        // Import only ever *excuses* a wear grounding, with the strained system saying why: it never
        // raises a defect the wear would not have shown.
        if (flying is { Factor: > 1 } && flying.Cause is { } why && flying.Systems.Count > 0
            && random.NextDouble() < (flying.Factor - 1) / flying.Factor)
        {
            // The excuse chance is (Factor - 1) / Factor, so a factor of 2 gives 50% and a factor
            // of 4 gives 75%. The pick stays within the same tier, and if no defect there sits in
            // a strained system, the draw falls through to plain wear.
            var strained = within.Where(d => flying.Systems.Contains(d.System)).ToList();
            if (strained.Count > 0) return (strained[random.Next(strained.Count)], why);
        }

        // Without an excuse, any defect of the tier is equally likely, and the cause is wear.
        return (within[random.Next(within.Count)], SquawkCause.Wear);
    }

    /// <summary>The hours a tier takes working off.</summary>
    public static double RepairHours(SquawkTier tier, SquawkOptions o) => tier switch
    {
        SquawkTier.Minor => o.MinorRepairHours,
        SquawkTier.Moderate => o.ModerateRepairHours,
        _ => o.NoGoRepairHours,
    };

    /// <summary>The days a CAT grants a snag raised of this category.</summary>
    public static int Days(SquawkCategory category, SquawkOptions o) => category switch
    {
        SquawkCategory.B => o.CategoryDays.B,
        SquawkCategory.C => o.CategoryDays.C,
        _ => o.CategoryDays.D,
    };

    /// <summary>What day the CAT runs off, counted from the snag's own day: the next day and the CAT's days after it.</summary>
    public static DateTime Deadline(SquawkCategory category, DateTime raisedUtc, SquawkOptions o)
        => DateTime.SpecifyKind(raisedUtc.Date, DateTimeKind.Utc).AddDays(1 + Days(category, o));

    /// <summary>
    /// Who has a squawk to raise, from a tail's landing, booked against the log it came from: a crash
    /// (a structural check and a repair); a hard or a severe landing or a bounce (a check, and perhaps
    /// a finding); an overspeed (a check, and perhaps a finding); and wear's own judgement of this one
    /// and its crew (takeoff to landings).
    /// </summary>
    public static IReadOnlyList<Squawk> AfterFlight(Aircraft a, FlightLog log, SquawkTail tail, double crewFactor,
        MaintenanceOptions m, FleetOptions fleet, Random random, DateTime nowUtc)
    {
        // The squawk options, the unscheduled repair days and the eligible list are worked out
        // once. Every check, finding and wear draw below shares them.
        var o = m.Squawks;
        var raised = new List<Squawk>();
        // Squawks are stamped at block-in, or at landing, or at the caller's time when the log has
        // neither.
        var when = log.BlockInUtc ?? log.LandingUtc ?? nowUtc;
        // Every squawk except crash damage gets these repair days. A crash gets MaxDays instead.
        var days = m.UnscheduledDays;
        var eligible = Eligible(tail, o);

        // Check builds a grounding squawk with no limit, on the fixed system it is given. Crash
        // damage sets a 60% parts share and every other check sets 10%.
        Squawk Check(string title, SquawkTier tier, SquawkCause cause, double hours, double repairDays,
            SquawkSystem system) => new()
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                Title = title,
                Severity = SquawkSeverity.Grounding,
                RaisedUtc = when,
                FlightLogId = log.Id,
                RepairHours = hours,
                RepairDays = repairDays,
                Tier = tier,
                Cause = cause,
                System = system,
                Limit = SquawkLimit.None,
                ConditionAtRaise = a.ConditionPercent,
                PartsPercent = tier == SquawkTier.Damage ? 60 : 10,
            };

        // A finding confirmed on the stand, drawn into the systems at fault.
        Squawk Finding(IReadOnlyCollection<SquawkSystem> systems, SquawkTier tier, double hours, SquawkCause cause, string after)
        {
            // Prefer the tier named in those systems; failing that, any tier there.
            var parts = eligible.Where(d => d.Tier == tier && systems.Contains(d.System)).ToList();
            // If no defect of the wanted tier sits in those systems, any tier in them will do.
            if (parts.Count == 0) parts = eligible.Where(d => systems.Contains(d.System)).ToList();
            // With nothing in those systems at all, a plain no-go check on the list's first system
            // stands in. The system arrays are all non-empty, so First always has a value.
            if (parts.Count == 0) return Check($"Damage found {after}", SquawkTier.NoGo, cause, hours, days,
                systems.First());

            // The finding is built from a catalogue defect and worded as found after the event, at
            // the tier asked for.
            var squawk = FromDefect(a, parts[random.Next(parts.Count)], cause, hours, days, when, log.Id, o,
                $"found {after}", tier);

            // A confirmed failure grounds: no category, no deferral, no limit.
            if (tier == SquawkTier.NoGo)
            {
                squawk.Category = null;
                squawk.DeferUntilUtc = null;
                squawk.Limit = SquawkLimit.None;
            }

            return squawk;
        }

        // A crash does not stop the rest. The landing, overspeed and wear steps below still run on
        // the same log.
        if (log.Crashed)
        {
            raised.Add(Check("Crash damage: structural inspection and repair", SquawkTier.Damage,
                SquawkCause.Crash, m.CrashRepairHours, m.MaxDays, SquawkSystem.Airframe));
        }

        // Only the size of the touchdown rate counts, not its sign. Without a landing time, or
        // without a recorded rate, it is 0, so no landing check follows.
        var landing = log.LandingUtc is not null && log.TouchdownVerticalSpeedFpm is { } touchdown
            ? Math.Abs(touchdown) : 0;
        // Bounces only count when a threshold above zero is set and the aircraft actually landed.
        var bounced = log.LandingUtc is not null && o.BouncesForCheck > 0 && log.Bounces >= o.BouncesForCheck;

        // A severe landing takes the place of the heavy one because of the else-if below. A severe
        // touchdown never also gets a heavy check, and its bounces are not looked at.
        if (o.SevereLandingFpm > 0 && landing > o.SevereLandingFpm)
        {
            raised.Add(Check($"Severe landing inspection ({landing:N0} fpm)", SquawkTier.Check, SquawkCause.Landing,
                o.SevereCheckHours, days, SquawkSystem.Gear));

            // SevereNoGoPercent decides whether the finding is a grounding failure, with its own
            // hours, or a moderate finding.
            var failed = random.NextDouble() * 100 < o.SevereNoGoPercent;
            raised.Add(Finding(SevereSystems, failed ? SquawkTier.NoGo : SquawkTier.Moderate,
                failed ? o.SevereNoGoHours : o.FindingHours, SquawkCause.Landing,
                $"after a {landing:N0} fpm landing"));
        }
        else if (landing > fleet.HeavyLandingFpm || bounced)
        {
            // When a landing was both heavy and bounced, the landing rate wins as the cause and in
            // the title.
            var cause = landing > fleet.HeavyLandingFpm ? SquawkCause.Landing : SquawkCause.Bounce;
            raised.Add(Check(landing > fleet.HeavyLandingFpm
                ? $"Heavy landing inspection ({landing:N0} fpm)"
                : $"Heavy landing inspection ({log.Bounces} bounces)", SquawkTier.Check, cause,
                o.HardLandingCheckHours, days, SquawkSystem.Gear));

            // The finding chance climbs linearly from FindingChanceAtHeavy at the heavy limit to
            // 100% at the severe limit. With a base of 30, heavy at 600 fpm and severe at 1000
            // fpm, an 800 fpm landing gives 30 + 70 × 0.5 = 65%.
            var span = o.SevereLandingFpm - fleet.HeavyLandingFpm;
            // A bounce-only check, or limits with no positive span between them, keeps the base
            // chance.
            var chance = landing > fleet.HeavyLandingFpm && span > 0
                ? o.FindingChanceAtHeavy + (100 - o.FindingChanceAtHeavy)
                    * Math.Min(1, (landing - fleet.HeavyLandingFpm) / span)
                : o.FindingChanceAtHeavy;
            if (random.NextDouble() * 100 < chance)
                raised.Add(Finding(LandingSystems, SquawkTier.Moderate, o.FindingHours, cause,
                    landing > fleet.HeavyLandingFpm ? "after a heavy landing" : "after a bounced landing"));
        }

        // An overspeed, checked on its own terms whatever the landing.
        if (MaintenanceRules.NeedsOverspeedInspection(log, m))
        {
            // The title lists each overspeed kind logged, with its seconds.
            raised.Add(Check($"Overspeed inspection ({Overspeeds(log)})", SquawkTier.Check, SquawkCause.Speed,
                o.OverspeedCheckHours, days, SquawkSystem.Airframe));

            // The finding is a moderate defect drawn from flaps, gear doors or airframe.
            if (random.NextDouble() * 100 < o.OverspeedFindingPercent)
                raised.Add(Finding(SpeedSystems, SquawkTier.Moderate, o.FindingHours, SquawkCause.Speed,
                    "after an overspeed"));
        }

        // The flown time runs from takeoff to landing. A log missing either time gives 0, so a
        // crash without a landing time gets no wear roll.
        var flown = log.TakeoffUtc is { } moved && log.LandingUtc is { } on
            ? (on - moved).TotalHours : 0;
        if (flown > 0)
        {
            // The flying factor behind this leg comes from the log and the crew factor. It is
            // handed to both the chance and the draw.
            var flying = Flying(log, crewFactor, m, fleet);

            // Two rolls have to pass: whether the leg shows a squawk at all, counted as one cycle,
            // and then which defect it is. Draw returning null, when nothing is eligible, skips
            // the squawk quietly.
            if (random.NextDouble() < FlightChance(flown, 1, a.ConditionPercent, flying.Factor, o)
                && Draw(random, a.ConditionPercent, eligible, flying, o) is var (showing, cause))
            {
                // A wear squawk gets the standard hours of its own tier, and null where Finding
                // passes its "found" wording.
                raised.Add(FromDefect(a, showing, cause, RepairHours(showing.Tier, o), days, when, log.Id, o, null));
            }
        }

        // The list may be empty. Nothing is stored here, and the caller persists what is returned.
        return raised;
    }

    /// <summary>
    /// A squawk raised from a catalogue defect against this log: the defect's title (with the words of
    /// how it was found, for a finding), its tier unless another is asked for, its category, limit and
    /// system, the condition it showed at and the growth the catalogue gives it. A no-go, or a defect
    /// with no category, grounds; any other is deferred to its category's deadline.
    /// </summary>
    private static Squawk FromDefect(Aircraft a, SquawkDefect d, SquawkCause cause, double hours, double days,
        DateTime when, Guid flightLogId, SquawkOptions o, string? found, SquawkTier? tier = null)
    {
        var t = tier ?? d.Tier;
        var grounds = t == SquawkTier.NoGo || d.Category is null;
        return new Squawk
        {
            CompanyId = a.CompanyId,
            AircraftId = a.Id,
            Title = found is null ? d.Title : $"{d.Title}, {found}",
            Code = d.Code,
            Severity = grounds ? SquawkSeverity.Grounding : SquawkSeverity.Deferrable,
            RaisedUtc = when,
            DeferUntilUtc = !grounds && d.Category is { } c ? Deadline(c, when, o) : null,
            FlightLogId = flightLogId,
            RepairHours = hours,
            RepairDays = days,
            Tier = t,
            Category = d.Category,
            Limit = d.Limit,
            Cause = cause,
            System = d.System,
            CeilingFt = d.CeilingFt,
            RunwayFactor = d.RunwayFactor,
            ConditionAtRaise = a.ConditionPercent,
            GrowsPercentPer10Hours = d.Grows ? o.GrowthPercentPer10Hours : 0,
            PartsPercent = d.PartsPercent,
        };
    }

    /// <summary>
    /// How hard the leg was on the aircraft, as a factor on the wear chance (1 = ordinary flying): a firm
    /// landing rising from <see cref="SquawkOptions.FirmFromFpm"/> to <see cref="SquawkOptions.FirmFactorAtHeavy"/>
    /// at the heavy limit, each bounce, a fast taxi beyond its tolerance, and speed warnings short of an
    /// inspection, all times the crew's factor and capped at <see cref="SquawkOptions.MaxFlyingFactor"/>.
    /// The systems strained and the strongest cause go with it.
    /// </summary>
    public static FlyingFactor Flying(FlightLog log, double crewFactor, MaintenanceOptions m, FleetOptions fleet)
    {
        var o = m.Squawks;
        var factor = 1.0;
        var systems = new List<SquawkSystem>();
        var reasons = new List<string>();
        SquawkCause? cause = null;
        var strongest = 1.0;

        // Each strain multiplies in; the biggest one names the cause.
        void Add(double f, SquawkCause why, IEnumerable<SquawkSystem> strained, string words)
        {
            if (f <= 1) return;
            factor *= f;
            foreach (var system in strained) if (!systems.Contains(system)) systems.Add(system);
            reasons.Add(words);
            if (f > strongest) { strongest = f; cause = why; }
        }

        // A firm landing: from nothing at FirmFromFpm to the full factor at the heavy limit and beyond.
        var landing = log.LandingUtc is not null && log.TouchdownVerticalSpeedFpm is { } fpm ? Math.Abs(fpm) : 0;
        if (landing > o.FirmFromFpm && o.FirmFromFpm > 0)
        {
            var span = fleet.HeavyLandingFpm - o.FirmFromFpm;
            var share = span > 0 ? Math.Min(1, (landing - o.FirmFromFpm) / span) : 1;
            Add(1 + (o.FirmFactorAtHeavy - 1) * share, SquawkCause.Landing, LandingSystems, $"a firm landing ({landing:N0} fpm)");
        }
        if (log.LandingUtc is not null && log.Bounces > 0)
            Add(1 + o.PerBounce * log.Bounces, SquawkCause.Bounce, LandingSystems,
                log.Bounces == 1 ? "a bounce" : $"{log.Bounces} bounces");
        if (log.TaxiOverSpeedSeconds > o.TaxiToleranceSeconds)
            Add(o.TaxiFactor, SquawkCause.Taxi, TaxiSystems, $"a fast taxi ({log.TaxiOverSpeedSeconds:0} s)");

        // A speed warning within its inspection allowance strains the aircraft the closer it came to it;
        // past the allowance the inspection takes over.
        var speed = new[]
        {
            Share(log.OverspeedSeconds, m.OverspeedInspectionSeconds),
            Share(log.FlapOverspeedSeconds, m.FlapOverspeedInspectionSeconds),
            Share(log.GearOverspeedSeconds, m.GearOverspeedInspectionSeconds),
        }.Max();
        if (speed > 0)
            Add(1 + (o.SpeedWarningFactorAtAllowance - 1) * speed, SquawkCause.Speed, SpeedSystems,
                $"speed warnings ({Overspeeds(log)})");

        factor *= Math.Max(0, crewFactor);
        if (o.MaxFlyingFactor > 0) factor = Math.Min(factor, o.MaxFlyingFactor);
        return new FlyingFactor(factor, systems, cause, reasons);
    }

    /// <summary>The overspeeds a log registered, in words.</summary>
    public static string Overspeeds(FlightLog log) => string.Join(", ",
        new[] { log.OverspeedSeconds > 0 ? $"VMO/MMO {log.OverspeedSeconds:0} s" : null,
                log.FlapOverspeedSeconds > 0 ? $"flaps {log.FlapOverspeedSeconds:0} s" : null,
                log.GearOverspeedSeconds > 0 ? $"gear {log.GearOverspeedSeconds:0} s" : null }.OfType<string>());

    /// <summary>
    /// The consequences of the line's own hours on what the aircraft shows: every open squawk runs
    /// that much longer, and one flown above its ceiling (beyond <see cref="SquawkOptions.CeilingToleranceFt"/>)
    /// is marked flown beyond its limit, grounded and loses its deferral.
    /// </summary>
    public static IReadOnlyList<Squawk> Flown(IEnumerable<Squawk> open, FlightLog log, double hours,
        SquawkOptions o, DateTime nowUtc)
    {
        // Only squawks newly grounded by a ceiling overflight are returned. The hours added to the
        // others change them in place, and the caller must keep those changes.
        var limits = new List<Squawk>();

        // Fixed squawks are skipped, so a closed squawk stops ageing.
        foreach (var s in open.Where(s => s.FixedUtc is null))
        {
            // Hours are added and rounded to two places, so open time builds up leg by leg. A zero
            // or negative figure leaves it as it was.
            if (hours > 0) s.HoursOpen = Math.Round(s.HoursOpen + hours, 2);

            // A squawk is checked only once. After it is marked, later legs do not ground or
            // return it again. For example, a ceiling of 25,000 ft with 500 ft tolerance is
            // breached at 25,600 ft, but not at 25,400 ft.
            if (s is { Limit: SquawkLimit.Ceiling, CeilingFt: { } ceiling, FlownBeyondLimit: false }
                && log.MaxAltitudeFt is { } reached && reached > ceiling + o.CeilingToleranceFt)
            {
                // Flown above the ceiling: grounded at once.
                s.FlownBeyondLimit = true;
                s.Severity = SquawkSeverity.Grounding;
                s.DeferUntilUtc = null;
                // Once grounded, it no longer counts as a limiting squawk for Apply or
                // LegProblems, which only read Deferrable severity.
                limits.Add(s);
            }
        }

        return limits;
    }

    /// <summary>The catalogue's cost factor for this class, 1 against an unlisted one.</summary>
    public static double CostFactor(AircraftClass? aircraftClass, SquawkOptions o)
        => aircraftClass is { } c && o.CostFactorByClass.TryGetValue(ClassProfiles.RateKey(c), out var factor) && factor > 0
            ? factor : 1;

    /// <summary>What the squawk stands at now: its hours, grown with age and with a limit flown past.</summary>
    public static double HoursNow(Squawk s, SquawkOptions o)
    {
        // Growth is linear in open hours and capped at MaxGrowthPercent. For example, 25 hours
        // open at 4% per 10 hours gives 10%.
        var growth = s.GrowsPercentPer10Hours > 0
            ? Math.Min(o.MaxGrowthPercent, s.HoursOpen / 10 * s.GrowsPercentPer10Hours)
            : 0;
        // Negative growth is treated as none, so the work never shrinks below RepairHours. For
        // example, 8 hours at 10% growth become 8.8.
        var hours = s.RepairHours * (1 + Math.Max(0, growth) / 100);
        // Flown beyond the limit, the work grows by BeyondLimitFactor.
        if (o.BeyondLimitFactor > 0 && s.FlownBeyondLimit)
            hours *= o.BeyondLimitFactor;
        // With a factor of 2 on a squawk flown beyond its limit, those 8.8 hours become 17.6.
        return hours;
    }

    /// <summary>What it costs to fix the squawk: its hours now, the class's cost factor and the rate, to the dollar.</summary>
    public static decimal Price(Squawk s, decimal ratePerHour, AircraftClass? aircraftClass, SquawkOptions o)
        => Math.Round((decimal)(HoursNow(s, o) * CostFactor(aircraftClass, o)) * ratePerHour,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// The parts-and-labour split inside a defect's price: the parts share rounded to the dollar,
    /// the labour the rest.
    /// </summary>
    public static (decimal Parts, decimal Labour) PartsAndLabour(decimal price, double partsPercent)
    {
        // The percentage is clamped to 0–100 and the parts are rounded away from zero. For
        // example, 10% of $1,235 is 123.5, which rounds to $124.
        var parts = Math.Round(price * (decimal)Math.Clamp(partsPercent, 0, 100) / 100m,
            MidpointRounding.AwayFromZero);
        // Labour takes the remainder, so parts plus labour always equals the price.
        return (parts, price - parts);
    }

    /// <summary>
    /// What ground power costs per stop for this class; nothing for a class the catalogue does not list.
    /// </summary>
    public static decimal GroundPower(AircraftClass? aircraftClass, SquawkOptions o)
        => aircraftClass is { } c && o.GroundPowerUsdPerStopByClass.TryGetValue(ClassProfiles.RateKey(c), out var usd)
            ? usd : 0m;

    /// <summary>
    /// Whether an open squawk can be fixed with a check: any but crash damage
    /// (<see cref="SquawkTier.Damage"/>), which takes a repair.
    /// </summary>
    public static bool FixedWithCheck(Squawk s) => s.FixedUtc is null && s.Tier != SquawkTier.Damage;

    // ---- the consequences -------------------------------------------------

    private static readonly SquawkSystem[] LandingSystems = { SquawkSystem.Tyres, SquawkSystem.Brakes, SquawkSystem.Gear };
    /// <summary>
    /// These fixed system lists feed Finding for each kind of event. Each holds at least one
    /// system, which Finding's fallback relies on.
    /// </summary>
    private static readonly SquawkSystem[] SevereSystems = { SquawkSystem.Gear, SquawkSystem.Airframe };
    private static readonly SquawkSystem[] TaxiSystems = { SquawkSystem.Tyres, SquawkSystem.Brakes, SquawkSystem.Steering };
    private static readonly SquawkSystem[] SpeedSystems = { SquawkSystem.Flaps, SquawkSystem.GearDoors, SquawkSystem.Airframe };

    /// <summary>The open, non-grounding squawks that put a limit on the aircraft.</summary>
    private static List<Squawk> Limiting(IEnumerable<Squawk> squawks) => squawks
        .Where(s => s is { FixedUtc: null, Severity: SquawkSeverity.Deferrable, Limit: not null and not SquawkLimit.None })
        .ToList();

    /// <summary>The cabin as the squawks leave it: limited by what is out, everything else as booked.</summary>
    public static TailCabin Apply(TailCabin tail, IEnumerable<Squawk> squawks)
    {
        // Only unfixed, Deferrable-severity squawks with a real limit count, so grounding squawks never
        // reshape the cabin.
        var limiting = Limiting(squawks);
        // With nothing limiting, the same cabin comes back untouched.
        if (limiting.Count == 0) return tail;

        // Each seat squawk takes away one seat.
        var lost = limiting.Count(s => s.Limit == SquawkLimit.Seat);

        // Seats never fall below 1, so 6 seats with 7 seat squawks leave 1, and unknown seats stay
        // unknown. Any Wi-Fi squawk turns Wi-Fi to null. The galley stays only if one is fitted
        // and no galley squawk is open.
        return tail with
        {
            Seats = tail.Seats is { } seats ? Math.Max(1, seats - lost) : null,
            Wifi = limiting.Any(s => s.Limit == SquawkLimit.Wifi) ? null : tail.Wifi,
            Galley = tail.Galley && !limiting.Any(s => s.Limit == SquawkLimit.Galley),
        };
    }

    /// <summary>What the leg asks of the aircraft that its open squawks take away, if anything.</summary>
    public static IReadOnlyList<SquawkProblem> LegProblems(IEnumerable<Squawk> squawks, SquawkLeg leg, string registration)
    {
        // Problems that ask for a fix are raised with true, and advisories with false.
        var problems = new List<SquawkProblem>();
        var limits = Limiting(squawks);

        var lost = limits.Where(s => s.Limit == SquawkLimit.Seat).ToList();
        // Seats are only compared when the leg states them. For example, 8 seats with 2 seat
        // squawks leave 6, which is too few for 7 passengers.
        if (lost.Count > 0 && leg.Seats is { } seats && leg.Passengers > seats - lost.Count)
        {
            // The count shown never goes below zero. Only the first seat squawk's title is named,
            // however many there are.
            problems.Add(new($"{registration} has {Math.Max(0, seats - lost.Count)} seats in use " +
                $"({lost[0].Title}), for this leg's {leg.Passengers} passengers. Fix it on the Maintenance page.", true));
        }

        // The switch adds at most one problem per squawk, and its first matching case wins. That
        // is why the ceiling conflict is tested before the plain ceiling notice.
        foreach (var s in limits)
        {
            switch (s.Limit)
            {
                // A leg known to land after dark is a refusal. One whose daylight is unknown gets
                // a reminder instead. A leg known to land in daylight adds nothing.
                case SquawkLimit.DayOnly when leg.LandsInDaylight == false:
                    problems.Add(new($"{s.Title}: day only, and this leg lands at {leg.ToIcao} after dark. Fix it on the " +
                        "Maintenance page.", true));
                    break;
                case SquawkLimit.DayOnly when leg.LandsInDaylight is null:
                    problems.Add(new($"{s.Title}: day only, so this leg must land at {leg.ToIcao} before sunset.", false));
                    break;
                // This fires only when the leg names an airport whose weather showed a storm.
                case SquawkLimit.Thunderstorms when leg.StormAt is { } airport:
                    problems.Add(new($"{s.Title}: no thunderstorms, and {airport}'s latest METAR reports one. Fix it " +
                        "on the Maintenance page, or wait.", true));
                    break;
                // The needed runway is the book landing distance times the squawk's factor. For
                // example, 4,000 ft at 1.5 needs 6,000 ft, so a longest runway of 5,500 ft fails.
                // Missing figures raise nothing.
                case SquawkLimit.Runway when s.RunwayFactor is { } need && leg.LandingFt is { } needed
                    && leg.DestinationRunwayFt is { } longest && longest < needed * need:
                    problems.Add(new($"{s.Title}: it needs {needed * need:N0} ft of runway, and the longest " +
                        $"at {leg.ToIcao} is {longest:N0} ft. Fix it on the Maintenance page.", true));
                    break;
                // Flight levels are feet divided by 100 with three digits, so 25,000 ft reads
                // FL250. A plan at 31,000 ft, FL310, above that ceiling gets the refile warning.
                case SquawkLimit.Ceiling when s.CeilingFt is { } cap && leg.PlannedFt is { } planned && planned > cap:
                    problems.Add(new($"{s.Title}: no higher than FL{cap / 100:000}, and the plan cruises at " +
                        $"FL{planned / 100:000}. Refile at FL{cap / 100:000} or lower, or fix it first. Flown " +
                        "above, it's due at once and costs twice as much.", false));
                    break;
                // Otherwise any known ceiling is still reported for the leg. A ceiling squawk with
                // no CeilingFt adds nothing.
                case SquawkLimit.Ceiling when s.CeilingFt is { } cap:
                    problems.Add(new($"{s.Title}: no higher than FL{cap / 100:000} on this leg.", false));
                    break;
                // The APU notice appears only when ground power costs something at the leg's
                // stops.
                case SquawkLimit.Apu when leg.GroundPowerUsd > 0m:
                    problems.Add(new($"{s.Title}: ground power at each stop, {Usd.Text(leg.GroundPowerUsd)} " +
                        $"at {leg.ToIcao}.", false));
                    break;
                // Wi-Fi, galley and lavatory limits are always reported as advisories, whatever
                // the leg asks.
                case SquawkLimit.Wifi:
                    problems.Add(new($"{s.Title}: no Wi-Fi on this leg, so a Wi-Fi request will be missed.", false));
                    break;
                case SquawkLimit.Galley:
                    problems.Add(new($"{s.Title}: no galley on this leg, so hot catering can't be served.", false));
                    break;
                case SquawkLimit.Lavatory:
                    problems.Add(new($"{s.Title}: the lavatory is out of use on this leg.", false));
                    break;
            }
        }

        // An empty list means the leg asks nothing the open squawks take away.
        return problems;
    }

    /// <summary>
    /// Whether daylight holds at a coordinate at this moment: always in polar day, never where the sun
    /// neither rises nor sets, and null where only one of sunrise and sunset is known.
    /// </summary>
    public static bool? InDaylight(DateTime utc, double latitude, double longitude)
    {
        // Sunrise and sunset come back as nullable times, together with a polar flag.
        var (rise, set) = SunTimes.Of(utc, latitude, longitude, out var polar);
        // In polar day the answer is always daylight, before either time is looked at.
        if (polar) return true;
        // With neither time known outside polar day, the sun does not rise, so it counts as dark.
        if (rise is null && set is null) return false;
        if (rise is null || set is null) return null;
        // Both ends are inclusive, so the exact moment of sunrise or sunset counts as daylight.
        return utc >= rise && utc <= set;
    }

    /// <summary>Thunderstorms, the way an aerodrome list marks one: a thunderstorm in progress or in the vicinity.</summary>
    public static bool Stormy(Metar m) => m.Convective || m.Weather?.Contains("TS", StringComparison.Ordinal) == true;

    /// <summary>When a squawk is due: on its deferral's day while it is deferred, otherwise before the next flight.</summary>
    public static string Standing(Squawk s, DateTime nowUtc) =>
        s.Severity != SquawkSeverity.Grounding && s.DeferUntilUtc is { } mel && mel > nowUtc
            ? $"{(s.Category is { } category ? $"MEL {category}, " : "")}until {s.DeferUntilUtc:MMM d}"
            : "before the next flight";

    /// <summary>What it limits, in words.</summary>
    public static string? LimitText(Squawk s) => s.Limit switch
    {
        SquawkLimit.Seat => "one seat fewer",
        SquawkLimit.Wifi => "no Wi-Fi",
        SquawkLimit.Galley => "no galley",
        SquawkLimit.Lavatory => "no lavatory",
        SquawkLimit.Ceiling when s.CeilingFt is { } cap => $"no higher than FL{cap / 100:000}",
        SquawkLimit.Apu => "ground power at each stop",
        SquawkLimit.DayOnly => "day only",
        SquawkLimit.Thunderstorms => "no thunderstorms at either end",
        SquawkLimit.Runway when s.RunwayFactor is { } f => $"a runway {f:0.#} times the book landing distance",
        _ => null,
    };

    /// <summary>What caused the squawk, in words: wear at the condition it showed at, or the event behind it.</summary>
    public static string CauseText(Squawk s) => s.Cause switch
    {
        SquawkCause.Wear => s.ConditionAtRaise is { } condition ? $"wear at {condition:0}% condition" : "wear",
        SquawkCause.Landing => "the landing",
        SquawkCause.Bounce => "a bounced landing",
        SquawkCause.Taxi => "a fast taxi",
        SquawkCause.Speed => "a speed warning",
        SquawkCause.Crash => "the crash",
        _ => "",
    };
}
