/*
 * Turns weather reports and forecasts into airport disruptions and keeps the disruptions on file
 * up to date. Classify sorts one report into closed, below minimums or clear. ExpectedEnd reads
 * the forecast periods to decide when a disruption lifts. Cause and Headline put the report into
 * words. DisruptionTracker.Check combines these on each pass: it opens, refreshes or ends one
 * disruption per airport and reports what changed, and it changes the records it is given in
 * place.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Weather;

/// <summary>Reads weather reports and forecasts as airport disruptions.</summary>
public static class Disruptions
{
    public static DisruptionKind? Classify(Metar m, DisruptionOptions o) =>
        Classify(m.CeilingFt, m.VisibilitySm, m.Weather, o);

    /// <summary>
    /// Closed for severe weather, below minimums for a low ceiling or poor visibility,
    /// otherwise null.
    /// </summary>
    public static DisruptionKind? Classify(
        int? ceilingFt, double? visibilitySm, string weather, DisruptionOptions o)
    {
        // Severe weather is checked first, so a thunderstorm closes the airport even when the
        // ceiling and visibility are good.
        if (Closes(weather))
        {
            return DisruptionKind.Closed;
        }

        // A null ceiling or visibility compares as false, so a missing value never makes an
        // airport below minimums. With MinCeilingFt 500, a 400 ft ceiling does.
        if (ceilingFt < o.MinCeilingFt || visibilitySm < o.MinVisibilitySm)
        {
            return DisruptionKind.BelowMinimums;
        }

        return null;
    }

    /// <summary>Freezing rain or drizzle, heavy snow, or a thunderstorm at the field.</summary>
    public static bool Closes(string weather) =>
        (weather ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).Any(t =>
            t.Contains("FZRA", StringComparison.Ordinal)
            || t.Contains("FZDZ", StringComparison.Ordinal)
            || (t.StartsWith('+') && t.Contains("SN", StringComparison.Ordinal))
            || (t.Contains("TS", StringComparison.Ordinal) && !t.StartsWith("VC", StringComparison.Ordinal)));

    /// <summary>
    /// When a disruption is expected to lift: the first prevailing TAF period that clears the
    /// minimums, capped at <see cref="DisruptionOptions.MaxExpectedHours"/>; without a usable
    /// TAF, <see cref="DisruptionOptions.NoTafHours"/> from now.
    /// </summary>
    public static DateTime ExpectedEnd(Taf? taf, DateTime nowUtc, DisruptionOptions o)
    {
        // Both limits are measured from now, not from the report time.
        var cap = nowUtc.AddHours(o.MaxExpectedHours);
        var noTaf = nowUtc.AddHours(o.NoTafHours);
        if (taf is null)
        {
            return noTaf;
        }

        // TEMPO and PROB groups are ignored, so only the prevailing periods decide the end, taken
        // in order of start time.
        var prevailing = taf.Periods
            .Where(p => IsPrevailing(p.Change))
            .OrderBy(p => p.FromUtc)
            .ToList();
        if (prevailing.Count == 0)
        {
            return noTaf;
        }

        // The forecast for now is already clear: treat the report as a short spell.
        var current = prevailing.LastOrDefault(p => p.FromUtc <= nowUtc);
        if (current is not null && Classify(current.CeilingFt, current.VisibilitySm, current.Weather, o) is null)
        {
            return Min(noTaf, cap);
        }

        // Only periods that start after now are scanned, and the first clear one wins even if a
        // later period turns bad again.
        foreach (var p in prevailing.Where(p => p.FromUtc > nowUtc))
        {
            if (Classify(p.CeilingFt, p.VisibilitySm, p.Weather, o) is null)
            {
                // A BECMG group is taken as clear once its change is complete, at its "by" time
                // when one is given; other groups are taken as clear at their start.
                var clearUtc = p.Change.StartsWith("BECMG", StringComparison.Ordinal) && p.BecomingByUtc is { } by
                    ? by
                    : p.FromUtc;
                return Min(clearUtc, cap);
            }
        }

        // No forecast period clears, so the disruption is assumed to last until the cap.
        return cap;
    }

    public static string Headline(string icao, DisruptionKind kind, Metar m, DateTime expectedEndUtc)
    {
        var cause = Cause(m);
        // Plural is judged from the trailing "s", so "Thunderstorms" takes "close" while "Fog"
        // takes "closes".
        var plural = cause.EndsWith('s');
        if (kind != DisruptionKind.Closed)
        {
            // For example, "Fog takes {icao} below minimums until 1430Z".
            return $"{cause} {(plural ? "take" : "takes")} {icao} below minimums until {expectedEndUtc:HHmm}Z";
        }

        return $"{cause} {(plural ? "close" : "closes")} {icao} until {expectedEndUtc:HHmm}Z";
    }

    /// <summary>The worst weather in a report, in words.</summary>
    public static string Cause(Metar m)
    {
        var tokens = (m.Weather ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Any(t => t.Contains("TS", StringComparison.Ordinal) && !t.StartsWith("VC", StringComparison.Ordinal)))
        {
            return "Thunderstorms";
        }

        if (tokens.Any(t => t.Contains("FZRA", StringComparison.Ordinal)))
        {
            return "Freezing rain";
        }

        if (tokens.Any(t => t.Contains("FZDZ", StringComparison.Ordinal)))
        {
            return "Freezing drizzle";
        }

        if (tokens.Any(t => t.StartsWith('+') && t.Contains("SN", StringComparison.Ordinal)))
        {
            return "Heavy snow";
        }

        if (tokens.Any(t => t.Contains("SN", StringComparison.Ordinal)))
        {
            return "Snow";
        }

        if (tokens.Any(t => t.Contains("FG", StringComparison.Ordinal)))
        {
            return "Fog";
        }

        // Used when no listed weather is present, including when only visibility is low.
        return "Low cloud";
    }

    /// <summary>
    /// Drops TEMPO groups and PROB groups such as PROB30 or PROB40.
    /// </summary>
    private static bool IsPrevailing(string change) =>
        !change.StartsWith("TEMPO", StringComparison.Ordinal)
        && !change.StartsWith("PROB", StringComparison.Ordinal);

    private static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;
}

/// <summary>
/// Settings for airport disruptions: the minimums below which an airport counts as
/// disrupted, and how long a disruption is assumed to last.
/// </summary>
public sealed class DisruptionOptions
{
    public const string SectionName = "Disruptions";

    public bool Enabled { get; set; }

    /// <summary>Ceiling (feet) below which an airport is below minimums.</summary>
    public int MinCeilingFt { get; set; }

    /// <summary>
    /// Visibility in statute miles; a report below it is below minimums.
    /// </summary>
    public double MinVisibilitySm { get; set; }

    /// <summary>The longest a disruption is expected to last.</summary>
    public double MaxExpectedHours { get; set; }

    /// <summary>
    /// The assumed length of a disruption when no TAF says when it ends.
    /// </summary>
    public double NoTafHours { get; set; }

    public double MinRunwayFt { get; set; }

    /// <summary>Reports older than this are ignored.</summary>
    public double MaxReportAgeHours { get; set; }

    /// <summary>How long an airport's turmoil is assumed to echo after it reopens.</summary>
    public double RippleHours { get; set; }

    /// <summary>
    /// Added to a closure's expected end when a booked job's delay is waived.
    /// </summary>
    public double BookedGraceHours { get; set; }

    public BelveRo.Core.Events.EventCrowdOptions Events { get; set; } = new();

    /// <summary>
    /// The press lines written when closures begin or end (see <see cref="DisruptionNewsOptions"/>).
    /// </summary>
    public DisruptionNewsOptions News { get; set; } = new();
}

/// <summary>
/// Settings for the news written about disruptions.
/// </summary>
public sealed class DisruptionNewsOptions
{
    public bool Enabled { get; set; } = true;

    public int MaxClosuresPerCheck { get; set; } = 10;

    public int DigestFromAirports { get; set; } = 3;

    public int DigestWeight { get; set; } = 65;
    public int ClosedWeight { get; set; } = 70;
    public int ReopenedWeight { get; set; } = 40;
    public int CrowdWeight { get; set; } = 60;
    public int WaveWeight { get; set; } = 55;
}

/// <summary>
/// An airport that is closed or below minimums, kept on file while it lasts. Its cause,
/// headline and report are refreshed by each check that sees it.
/// </summary>
public sealed class AirportDisruption : Entity
{
    /// <summary>
    /// Check matches open disruptions to reports by this code.
    /// </summary>
    public required string AirportIcao { get; set; }

    public DisruptionKind Kind { get; set; }

    /// <summary>
    /// What caused it - "Thunderstorms", "Freezing rain", "Snow".
    /// </summary>
    public string Cause { get; set; } = "";

    public string Headline { get; set; } = "";

    public string Metar { get; set; } = "";

    public DateTime StartedUtc { get; set; }

    /// <summary>When it is expected to lift - from the TAF, or the longest we are prepared to wait.</summary>
    public DateTime ExpectedEndUtc { get; set; }

    /// <summary>The last check that saw it.</summary>
    public DateTime LastSeenUtc { get; set; }

    /// <summary>Null while it stands; when it lifted.</summary>
    public DateTime? EndedUtc { get; set; }

    /// <summary>
    /// Until when its effects are assumed to linger after it lifted. Null while it stands.
    /// </summary>
    public DateTime? RippleUntilUtc { get; set; }

    public bool AirlineAirport { get; set; }

    /// <summary>
    /// Where the disruption came from; <see cref="TfrSource"/> for a temporary flight
    /// restriction, null for a weather report.
    /// </summary>
    public string? Source { get; set; }

    /// <summary>The NOTAM a <see cref="TfrSource"/> disruption began with.</summary>
    public string? NotamId { get; set; }

    /// <summary>
    /// Compared with Source by IsTfr.
    /// </summary>
    public const string TfrSource = "tfr";

    public bool IsTfr => Source == TfrSource;

    /// <summary>
    /// Open until EndedUtc is set, which Check does through its end step.
    /// </summary>
    public bool IsOpen => EndedUtc is null;
}

/// <summary>What one check of the reports on file changed.</summary>
public sealed record DisruptionUpdate(
    IReadOnlyList<AirportDisruption> Opened,
    IReadOnlyList<AirportDisruption> Moved,
    IReadOnlyList<AirportDisruption> Ended);

/// <summary>
/// Keeps the disruptions on file in step with the latest weather reports.
/// </summary>
public static class DisruptionTracker
{
    /// <summary>
    /// What one check of the reports on file changed: each airport whose report is below
    /// minimums opens a disruption or refreshes its own, one whose report clears ends it,
    /// and one no longer reported ends once its expected end has passed.
    /// </summary>
    public static DisruptionUpdate Check(
        IReadOnlyList<AirportDisruption> open, IReadOnlyDictionary<string, Metar> reports,
        IReadOnlyDictionary<string, Taf> tafs, DateTime nowUtc, DisruptionOptions o)
    {
        var opened = new List<AirportDisruption>();
        var moved = new List<AirportDisruption>();
        var ended = new List<AirportDisruption>();
        // Only open disruptions are indexed. Two open disruptions for the same airport make
        // ToDictionary throw.
        var open0 = open.Where(d => d.IsOpen).ToDictionary(d => d.AirportIcao);

        foreach (var (icao, raw) in reports)
        {
            // A stale report is as good as none: its closure stands until its expected end.
            if ((nowUtc - raw.ObservedUtc).TotalHours > o.MaxReportAgeHours)
            {
                continue;
            }

            var m = Disruptions.Classify(raw, o);
            open0.TryGetValue(icao, out var existing);

            if (m == null)
            {
                // A clear, current report ends an open disruption at once, even before its
                // expected end.
                if (existing != null)
                {
                    end(existing);
                }

                continue;
            }

            // The expected end is recomputed from the latest forecast on every check, and a
            // missing forecast falls back to NoTafHours.
            var expectedEnd = Disruptions.ExpectedEnd(tafs.GetValueOrDefault(icao), nowUtc, o);
            if (existing == null)
            {
                existing = new AirportDisruption { AirportIcao = icao, StartedUtc = nowUtc };
                opened.Add(existing);
            }
            else if (Math.Abs((expectedEnd - existing.ExpectedEndUtc).TotalMinutes) >= 30
                || existing.Kind != m)
            {
                moved.Add(existing);
            }

            // Opened and refreshed disruptions alike take the current report's kind, cause, report
            // text, end and headline.
            existing.Kind = m.Value;
            existing.Cause = Disruptions.Cause(raw);
            existing.Metar = raw.Raw;
            existing.ExpectedEndUtc = expectedEnd;
            existing.LastSeenUtc = nowUtc;
            existing.Headline = Disruptions.Headline(icao, m.Value, raw, expectedEnd);
        }

        // A closure no report saw this time ends once its expected end has passed.
        foreach (var d in open0.Values)
        {
            // LastSeenUtc below now excludes disruptions refreshed in this check, since they were
            // stamped with nowUtc.
            if (d.IsOpen && d.LastSeenUtc < nowUtc && !ended.Contains(d)
                && nowUtc >= d.ExpectedEndUtc)
            {
                end(d);
            }
        }

        return new DisruptionUpdate(opened, moved, ended);

        // Ending stamps the end time and starts the ripple. With RippleHours 3, an end at 16:00
        // lingers until 19:00. The headline is replaced with a reopening line built from the last
        // cause.
        void end(AirportDisruption d)
        {
            d.EndedUtc = nowUtc;
            d.RippleUntilUtc = nowUtc.AddHours(o.RippleHours);
            d.Headline = $"{d.AirportIcao} reopens after {d.Cause.ToLowerInvariant()}";
            ended.Add(d);
        }
    }
}
