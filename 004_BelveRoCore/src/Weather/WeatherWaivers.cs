/*
 * Subject picks the airport and hour a declaration is judged at, Judge weighs METARs for it into a
 * result and note, and Apply writes that result onto the trip.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Weather;

public static class WeatherWaivers
{
    /// <summary>Judges a declared weather delay or diversion at a field by the latest report that
    /// backs a waiver, else by the latest report at all; the note names the station when it is not
    /// the declared field.</summary>
    public static WaiverResult Judge(
        WeatherDeclaration kind, string icao, IReadOnlyList<Metar> reports, DateTime atUtc)
    {
        // A waiver-backing report beats any newer one that doesn't back it. With an IFR report at
        // 10Z that backs a waiver and a VFR one at 11Z that doesn't, the judgement is waived,
        // citing 10Z.
        var waived = reports.Where(WeatherRules.BacksWaiver)
            .OrderByDescending(m => m.ObservedUtc).FirstOrDefault();
        var report = waived ?? reports.OrderByDescending(m => m.ObservedUtc).FirstOrDefault();
        var kindText = kind == WeatherDeclaration.Delay ? "Weather delay" : "Weather diversion";
        // An empty report list gives Waived false, a null report and a "no METAR found" note.
        var note = report is null
            ? $"{atUtc:yyyy-MM-dd HH:mm}Z {kindText} declared for {icao}: no METAR found, not waived."
            : $"{atUtc:yyyy-MM-dd HH:mm}Z {kindText} declared for {icao}: {(waived is not null ? "waived" : "not waived")} " +
              $"({report.Category.ToString().ToUpperInvariant()}{(report.Convective ? ", convective" : "")}): " +
              $"{(string.Equals(report.Icao, icao, StringComparison.OrdinalIgnoreCase) ? "" : "the nearest station's, " + report.Icao + ": ")}{report.Raw}";
        return new WaiverResult(waived is not null, report, note);
    }

    public static void Apply(Trip trip, WeatherDeclaration kind, WaiverResult result, DateTime atUtc, WeatherWaiverOptions o)
    {
        // Each judgement appends one line to the log, whether or not it was waived.
        trip.WeatherLog = string.IsNullOrEmpty(trip.WeatherLog) ? result.Note : trip.WeatherLog + Environment.NewLine + result.Note;
        if (!result.Waived) return;
        // Declared at 14:00 with DelayHours 2, the delay runs until 16:00. A rejected declaration
        // only touches the log.
        if (kind == WeatherDeclaration.Delay) trip.WeatherDelayUntilUtc = atUtc.AddHours(o.DelayHours);
        else trip.WeatherDiversionWaived = true;
    }

    /// <summary>Where the aircraft sits to be judged, and the hour to judge it by.</summary>
    public static (string Airport, DateTime Hour)? Subject(Trip trip, WeatherDeclaration kind, DateTime nowUtc)
    {
        // Planned or dispatched legs count as not yet flown; the lowest Sequence among them is the
        // current leg.
        var current = trip.Legs.Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .OrderBy(l => l.Sequence).FirstOrDefault(); // the first leg not yet flown
        if (kind == WeatherDeclaration.Delay)
        {
            // A delay is judged at the current leg's departure field, now, and only when that leg
            // is occupied.
            return current is null || !current.IsOccupied ? null : (current.FromIcao, nowUtc);
        }
        // After a diversion, the last flown leg's arrival is where the aircraft sits.
        if (trip.DivertedAtIcao is not null)
        {
            // This picks the highest-sequence occupied flown leg. It is judged at that leg's
            // arrival, at its completion time, or now when that time is missing. With no such leg,
            // the check falls through to the current leg.
            var flown = trip.Legs.Where(l => l.IsOccupied && l.Status == LegStatus.Flown).MaxBy(l => l.Sequence);
            if (flown is not null) return (flown.ToIcao, flown.CompletedUtc ?? nowUtc);
        }
        // Otherwise a diversion is judged at the current leg's destination, and only while that
        // leg is dispatched and occupied.
        return current is null || !current.IsOccupied || current.Status != LegStatus.Dispatched ? null : (current.ToIcao, nowUtc);
    }
}

public sealed class WeatherWaiverOptions
{
    /// <summary>
    /// Hours added to the declaration time to set WeatherDelayUntilUtc when a delay is waived.
    /// </summary>
    public double DelayHours { get; set; }
    public double LookBackHours { get; set; }
}
