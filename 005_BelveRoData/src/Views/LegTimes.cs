/*
 * A leg's plan in stops (report, departure, takeoff, landing, arrival) and what was flown against
 * it. Planned reads the OFP's estimates where the leg has a plan, else the brief's times with the
 * plan's taxi minutes (or none). Actuals sets each flown time under its stop with how it stands
 * against the plan; a stop still to come is expected the plan's gap after the last one known, and
 * never before now.
 */
using System.Globalization;
using BelveRo.Core.Dispatch;

namespace BelveRo.Data.Views;

/// <summary>One planned stop of a leg: its label, its UTC time, and whether it is one the client sees.</summary>
public sealed record PlannedStop(string Label, DateTime Utc, bool IsKey);

/// <summary>One flown (or expected) time under a planned stop, with its note and tone.</summary>
public sealed record ActualStop(string Label, string Time, string Note, string Tone, bool IsEstimate);

/// <summary>A leg's planned stops, and the flown times set against them.</summary>
public static class LegTimes
{
    /// <summary>A flown time within this many minutes of the plan is on time.</summary>
    private const double OnTimeMinutes = 5;

    private static CultureInfo Us => ViewText.Usd;

    /// <summary>
    /// The leg's stops in order. The OFP's out, off, on and in estimates are used where it has
    /// them; otherwise departure and arrival are the brief's, and takeoff and landing sit the
    /// plan's taxi minutes inside them.
    /// </summary>
    public static IReadOnlyList<PlannedStop> Planned(CharterBriefing b, OfpDetails? plan)
    {
        var departs = plan?.EstimatedOutUtc ?? b.DepartureUtc;
        var arrives = plan?.EstimatedInUtc ?? b.ArrivalUtc;
        var off = plan?.EstimatedOffUtc ?? departs.AddMinutes(plan?.TaxiOutMinutes ?? 0);
        var on = plan?.EstimatedOnUtc ?? arrives.AddMinutes(-(plan?.TaxiInMinutes ?? 0));
        return
        [
            new PlannedStop("Report", b.ReportUtc, false),
            new PlannedStop("Departure", departs, true),
            new PlannedStop("Takeoff", off, false),
            new PlannedStop("Landing", on, false),
            new PlannedStop("Arrival", arrives, true),
        ];
    }

    /// <summary>The label a flown time goes under, for a plan stop's label.</summary>
    public static string ActualLabel(string planned) => planned switch
    {
        "Report" => "Started",
        "Departure" => "Block out",
        "Arrival" => "Block in",
        _ => planned,
    };

    /// <summary>
    /// The flown time under each planned stop, in the plan's order. A stop not yet flown is
    /// expected the plan's gap after the stop before it (flown or expected), and not before now.
    /// </summary>
    public static List<ActualStop> Actuals(IReadOnlyList<PlannedStop> planned, FlightTimes flown, DateTime nowUtc)
    {
        var result = new List<ActualStop>(planned.Count);
        (DateTime Actual, DateTime Plan)? prior = null;
        foreach (var stop in planned)
        {
            if (Flown(stop.Label, flown) is { } at)
            {
                result.Add(new ActualStop(ActualLabel(stop.Label), Z(at), Against(at - stop.Utc), Tone(at - stop.Utc), false));
                prior = (at, stop.Utc);
                continue;
            }
            var expected = prior is { } p ? p.Actual + (stop.Utc - p.Plan) : stop.Utc;
            if (expected < nowUtc) expected = nowUtc;
            result.Add(new ActualStop(ActualLabel(stop.Label), Z(expected), "expected", "Muted", true));
            prior = (expected, stop.Utc);
        }
        return result;
    }

    /// <summary>The flown time matching a plan stop; null for a stop tracking has no time for.</summary>
    private static DateTime? Flown(string label, FlightTimes f) => label switch
    {
        "Report" => f.StartedUtc,
        "Departure" => f.BlockOutUtc,
        "Takeoff" => f.TakeoffUtc,
        "Landing" => f.LandingUtc,
        "Arrival" => f.BlockInUtc,
        _ => null,
    };

    /// <summary>"on time", or how early or late against the plan: "12 min late", "1:05 early".</summary>
    private static string Against(TimeSpan off)
    {
        if (Math.Abs(off.TotalMinutes) <= OnTimeMinutes) return "on time";
        var size = Math.Abs(off.TotalMinutes) < 60 ? $"{Math.Abs(off.TotalMinutes):0} min" : ViewText.HoursMinutes(Math.Abs(off.TotalMinutes));
        return size + (off > TimeSpan.Zero ? " late" : " early");
    }

    private static string Tone(TimeSpan off) =>
        off.TotalMinutes <= OnTimeMinutes ? "Good" : off.TotalMinutes <= 30 ? "Warn" : "Bad";

    private static string Z(DateTime utc) => utc.ToString("HHmm", Us) + "Z";
}
