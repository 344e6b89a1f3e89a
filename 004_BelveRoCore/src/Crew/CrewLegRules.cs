/*
 * Pure static rules that turn a CrewLeg and option objects into the numbers and decisions for an
 * AI-flown leg: weather checks against the crew's limits, the next weather look, airborne and
 * divert times, touchdown, ride and slip draws, the finished flight record and the live position.
 * No method keeps state, and only Note changes the leg. Every random value comes from CrewDraws
 * with the leg's seed and its own index, 1 through 7, one per draw.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;

namespace BelveRo.Core.Crew;

/// <summary>The rules an AI crew flies a leg by — weather against the crew's limits, the
/// timing of the leg, the landing and the ride, the flight record and the position
/// along the way.</summary>
public static class CrewLegRules
{
    /// <summary>True when the weather is below the captain's limits — the category at or past
    /// <c>BelowCategory</c> and, if the crew stops for them, a thunderstorm remark.</summary>
    public static bool BelowMinimums(Metar? m, AiCrewOptions o)
        => m is not null && (m.Category != FlightCategory.Unknown && m.Category >= o.BelowCategory
            || (o.StopForThunderstorms && m.Convective));

    /// <summary>True when the forecast period ruling at <paramref name="etaUtc"/> is below the
    /// crew's limits. TEMPO and PROB periods are not counted.</summary>
    public static bool ForecastBelowMinimums(Taf? taf, DateTime etaUtc, AiCrewOptions o)
        => taf is not null && taf.Periods.Any(p =>
            p.FromUtc <= etaUtc && etaUtc < p.ToUtc
            && !p.Change.StartsWith("TEMPO", StringComparison.Ordinal)
            && !p.Change.StartsWith("PROB", StringComparison.Ordinal)
            && (p.Category != FlightCategory.Unknown && p.Category >= o.BelowCategory
                || (o.StopForThunderstorms && WeatherRules.IsConvective(p.Weather))));

    /// <summary>The next weather look — the next <c>RefreshEveryMinutes</c> tick on the same
    /// clock the weather refreshes on (hour + RefreshMinutePastHour, repeating), strictly
    /// after <paramref name="afterUtc"/>.</summary>
    public static DateTime NextWeatherLook(DateTime afterUtc, WeatherOptions w)
    {
        // Floors the interval at one minute, so a zero or negative RefreshEveryMinutes cannot
        // stall the loop below.
        var every = Math.Max(1, w.RefreshEveryMinutes);
        // Ticks are counted from the top of afterUtc's own hour, not from midnight, and the result
        // is always marked UTC.
        var hour = new DateTime(afterUtc.Year, afterUtc.Month, afterUtc.Day, afterUtc.Hour, 0, 0, DateTimeKind.Utc);
        // The offset is reduced modulo the interval, so the first candidate falls within the
        // hour's first interval: every 15 with 65 past starts at hh:05.
        var t = hour.AddMinutes(w.RefreshMinutePastHour % every);
        while (t <= afterUtc) t = t.AddMinutes(every);
        // Worked: every 15, offset 5, afterUtc 10:20 tries 10:05, then 10:20, which is not
        // strictly after, and returns 10:35. With every 45 from 10:00, a look after 10:50 returns
        // 11:30.
        return t;
    }

    /// <summary>The captain's weather words — category out loud, "thunderstorms" named, then
    /// the raw.</summary>
    public static string WeatherWords(Metar m)
        => m.Category.ToString().ToUpperInvariant() + (m.Convective ? ", thunderstorms" : "") + ": " + m.Raw;

    /// <summary>The leg's airborne time: the planned takeoff to landing,
    /// times a hashed spread of <c>AirborneSpreadPercent</c>. At least a minute, always.</summary>
    public static TimeSpan Airborne(CrewLeg leg, AiCrewOptions o)
        => TimeSpan.FromMinutes(Math.Max(1,
            Math.Round((leg.PlannedLandingUtc - leg.PlannedTakeoffUtc).TotalMinutes
                * CrewDraws.Spread(leg.Seed, 1, o.AirborneSpreadPercent))));

    /// <summary>How long flying to the alternate takes — the alternate
    /// distance at cruise, scaled by the block-time distance factor; 30 minutes when either
    /// is unknown.</summary>
    public static TimeSpan ToAlternate(CrewLeg leg, BlockTimeOptions bt)
        => TimeSpan.FromMinutes(Math.Round(
            leg.CruiseKtas > 0 && leg.AlternateNm > 0 ? leg.AlternateNm / leg.CruiseKtas * bt.DistanceFactor * 60 : 30));

    /// <summary>The captain's top of descent: a few minutes out, never
    /// before the takeoff.</summary>
    public static DateTime TopOfDescent(DateTime takeoffUtc, DateTime landingUtc, AiCrewOptions o)
    {
        var tod = landingUtc.AddMinutes(-o.TopOfDescentMinutes);
        // Landing 12:00 with TopOfDescentMinutes 20 gives 11:40, but a takeoff at 11:50 moves it
        // to 11:50, so a very short leg descends from takeoff.
        return tod > takeoffUtc ? tod : takeoffUtc;
    }

    /// <summary>The crosswind on the runway in use, either side. Zero
    /// with no reported wind, calm, or no runway in use.</summary>
    public static double CrosswindKt(IReadOnlyList<RunwayEnd> ends, Metar? m, CheckrideOptions o)
        => m?.WindDirection is int d && m.WindKt is int k && k > 0
           && PatternRide.Active(ends, d, k, o) is { } e
            ? Math.Round(Math.Abs(k * Math.Sin((d - e.HeadingTrue) * Math.PI / 180)), 1) : 0;

    /// <summary>Landing like a person: the vertical speed at the wheels
    /// — handling band, crosswind, the gusts above the wind — a hashed spread around it;
    /// a bounce by the handling band's chance. Negative fpm is a descent.</summary>
    public static (double Fpm, int Bounces) Touchdown(long seed, int handling, double crosswindKt,
        Metar? m, AiCrewOptions o)
    {
        // Clamping to 1–5 lets k - 1 index the five-entry tables. A table shorter than five falls
        // back to 200 fpm and a zero bounce chance.
        var k = Math.Clamp(handling, 1, 5);
        var basis = o.TouchdownFpmByHandling.Length >= 5 ? o.TouchdownFpmByHandling[k - 1] : 200;
        // Crosswind counts only past CrosswindFreeKt, and gusts count only when both gust and wind
        // are reported. Basis 150, 12 kt crosswind with 8 free at 10 fpm/kt adds 40, and gust 25
        // over wind 15 at 5 fpm/kt adds 50, giving 240.
        var baseFpm = basis
            + Math.Max(0, crosswindKt - o.CrosswindFreeKt) * o.FpmPerCrosswindKt
            + (m?.GustKt is int g && m.WindKt is int w ? Math.Max(0, g - w) : 0) * o.FpmPerGustKt;
        // The result is held at 40 fpm or more, so after the sign flip below every touchdown is at
        // least a 40 fpm descent.
        var fpm = Math.Max(40, baseFpm + CrewDraws.Normal(seed, 2) * o.TouchdownSpreadFpm);
        var bouncePct = o.BouncePercentByHandling.Length >= 5 ? o.BouncePercentByHandling[k - 1] : 0.0;
        // 240 is returned as -240, and bounces are only ever 0 or 1.
        return (-Math.Round(fpm), CrewDraws.Chance(seed, 3, bouncePct) ? 1 : 0);
    }

    /// <summary>The airframe in the air — vertical and lateral ride RMS
    /// (G): the airframe's base, raised for gusts and convection, a hashed spread around
    /// the product.</summary>
    public static (double Vertical, double Lateral) Ride(long seed, double baseVertical, double baseLateral,
        bool gusty, bool convective, AiCrewOptions o)
    {
        // Each factor is floored at 1, so weather can only roughen the ride, and both together
        // multiply: 1.5 and 2 give 3.
        var f = (gusty ? Math.Max(1, o.RideGustFactor) : 1.0)
            * (convective ? Math.Max(1, o.RideConvectiveFactor) : 1.0);
        // Vertical and lateral take separate draws, so they vary apart. A 0.1 G base with factor 3
        // is 0.3 G before its spread.
        var v = baseVertical * f * CrewDraws.Spread(seed, 4, o.RideSpreadPercent);
        var l = baseLateral * f * CrewDraws.Spread(seed, 5, o.RideSpreadPercent);
        return (Math.Round(Math.Max(0, v), 4), Math.Round(Math.Max(0, l), 4));
    }

    /// <summary>A slip in the air: by the handling band's chance, either
    /// steep-bank or overspeed seconds, one or the other.</summary>
    public static (double Steep, double Over) Slips(long seed, int handling, AiCrewOptions o)
    {
        // A slip table shorter than five entries means a zero chance, so no slip.
        var pct = o.SlipPercentByHandling.Length >= 5 ? o.SlipPercentByHandling[Math.Clamp(handling, 1, 5) - 1] : 0.0;
        if (!CrewDraws.Chance(seed, 6, pct)) return (0, 0);
        // A second draw picks one kind, so a leg never records both, and the chosen kind gets the
        // full SlipSeconds.
        return CrewDraws.Uniform(seed, 7) < 0.5 ? (o.SlipSeconds, 0) : (0, o.SlipSeconds);
    }

    /// <summary>Gusty enough to set the rides up — the same strong-gust line the weather
    /// uses.</summary>
    public static bool Gusty(Metar? m, WeatherOptions w)
        => m?.GustKt is int g && w.StrongGustKt > 0 && g >= w.StrongGustKt;

    /// <summary>The crew's flight record for a leg: the planned burn
    /// scaled to the block actually flown, fuel at each point in pounds.</summary>
    public static FlightLog FlightLogOf(CrewLeg leg, string typeName, double densityLbPerGal)
    {
        // One minute in hours is the floor for the planned block, so the burn rate never divides
        // by zero.
        const double minHours = 1.0 / 60;
        var block = Math.Max(minHours, (leg.PlannedBlockInUtc - leg.PlannedBlockOutUtc).TotalHours);
        // Actual block times are used only when both ends exist, otherwise the planned block. A
        // block-in before block-out gives zero.
        var flownBlock = leg.BlockOutUtc is { } bo && leg.BlockInUtc is { } bi
            ? Math.Max(0.0, (bi - bo).TotalHours) : block;
        // 30 gal planned over 2 h, flown in 2.5 h, burns 37.5 gal.
        var burn = leg.PlannedBurnGal / block * flownBlock;
        var start = leg.FuelBlockOutGal ?? leg.PlannedFuelGal;
        // Fuel falls linearly from block out, with the share of the block clamped to 0–1, then is
        // turned into pounds. With 100 gal at start and a takeoff 0.25 h into 2.5 h, that is 96.25
        // gal, or 577.5 lb at 6 lb/gal. Null when the time or block out is missing or the flown
        // block is zero.
        double? At(DateTime? when) => when is { } t && leg.BlockOutUtc is { } bo0 && flownBlock > 0
            ? Math.Round(Math.Max(0, start - burn * Math.Clamp((t - bo0).TotalHours / flownBlock, 0, 1))
                * densityLbPerGal, 1) : null;
        // Arrival prefers the actual arrival over the planned destination. Block-in fuel never
        // goes below zero and is given in both pounds and gallons, and every record is Valid.
        return new FlightLog
        {
            CompanyId = leg.CompanyId, AircraftId = leg.AircraftId,
            CaptainId = leg.CaptainId, CopilotId = leg.FirstOfficerId,
            DepartureIcao = leg.FromIcao, ArrivalIcao = leg.ArrivalIcao ?? leg.ToIcao,
            AircraftTypeName = typeName, Purpose = FlightPurpose.Crew,
            BlockOutUtc = leg.BlockOutUtc, TakeoffUtc = leg.TakeoffUtc,
            LandingUtc = leg.LandingUtc, BlockInUtc = leg.BlockInUtc,
            FuelBlockOutLb = Math.Round(start * densityLbPerGal, 1),
            FuelTakeoffLb = At(leg.TakeoffUtc), FuelLandingLb = At(leg.LandingUtc),
            FuelBlockInLb = Math.Round(Math.Max(0, start - burn) * densityLbPerGal, 1),
            FuelBlockInGal = Math.Round(Math.Max(0, start - burn), 1),
            TouchdownVerticalSpeedFpm = leg.TouchdownFpm,
            Bounces = leg.Bounces,
            RideVerticalRmsG = leg.RideVerticalRmsG, RideLateralRmsG = leg.RideLateralRmsG,
            SteepBankSeconds = leg.SteepBankSeconds, OverspeedSeconds = leg.OverspeedSeconds,
            Outcome = FlightOutcome.Valid,
        };
    }

    /// <summary>Where the aircraft is right now — along the line from departure to destination
    /// by the share of the airborne time flown, or after a divert from the point reached at
    /// the divert to the alternate. Null unless airborne.</summary>
    public static CrewLegPosition? Position(CrewLeg leg, AirportPoint from, AirportPoint to,
        AirportPoint? alternate, DateTime nowUtc, AiCrewOptions o)
    {
        // LandingUtc acts as the end time of the segment now being flown.
        if (leg.Phase != CrewLegPhase.Airborne
            || leg.TakeoffUtc is not { } t0 || leg.LandingUtc is not { } t1 || nowUtc < t0) return null;
        double lat, lon;
        AirportPoint target;
        DateTime start;
        // A divert counts only with an alternate point. With DivertedUtc set and no alternate, the
        // departure-to-destination line is used.
        if (leg.DivertedUtc is { } dt && alternate is not null)
        {
            // The position at the divert, along the planned line.
            var prm = (leg.PlannedLandingUtc - leg.PlannedTakeoffUtc).TotalMinutes;
            // 45 of 60 planned minutes at the divert gives 0.75 along the planned line. With no
            // planned time, the divert point is the destination.
            var f = prm > 0 ? Math.Clamp((dt - t0).TotalMinutes / prm, 0, 1) : 1;
            (lat, lon) = GeoMath.Along(from.Latitude, from.Longitude, to.Latitude, to.Longitude, f);
            target = alternate; start = dt;
        }
        else { lat = from.Latitude; lon = from.Longitude; target = to; start = t0; }
        // Elapsed share of the current segment, clamped so the aircraft never passes its target.
        var total = (t1 - start).TotalMinutes;
        var frac = total > 0 ? Math.Clamp((nowUtc - start).TotalMinutes / total, 0, 1) : 1;
        var (la, lo) = GeoMath.Along(lat, lon, target.Latitude, target.Longitude, frac);
        var course = GeoMath.CourseDeg(la, lo, target.Latitude, target.Longitude);
        // The climb check comes first, so when top of descent falls in the first 15% the leg still
        // reads Climbing. Top of descent always uses the actual takeoff, even after a divert.
        var phase = frac < 0.15 ? "Climbing"
                  : nowUtc >= TopOfDescent(t0, t1, o) ? "Descending" : "Cruising";
        // The Diverted flag, not DivertedUtc, chooses the Diverting label. Course runs from the
        // current point to the target, in whole degrees.
        return new CrewLegPosition(la, lo, Math.Round(course),
            leg.Diverted ? "Diverting" : phase, t1, target.Icao);
    }

    public static void Note(CrewLeg leg, DateTime atUtc, string line)
    {
        // Invariant culture keeps the stamp the same everywhere. The Z is literal, and atUtc's
        // kind is not checked.
        var entry = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{atUtc:yyyy-MM-dd HH:mm}Z {line}");
        // The first entry has no leading newline, and later ones are joined by a single newline.
        leg.Log = string.IsNullOrEmpty(leg.Log) ? entry : leg.Log + "\n" + entry;
    }
}
