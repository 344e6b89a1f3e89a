/*
 * The trip page's client and schedule panels. ShowClient puts who the trip is for, and what is
 * known of them, in the client panel. ScheduleOf lays the itinerary out one row per stop: when the
 * client is ready, when they must arrive, and the cutoff after which a late arrival is missed; a
 * multi-stop trip gets a chip with its stop count and fuel stops are noted.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel
{
    /// <summary>Shows who the trip is for, and the facts about them.</summary>
    private void ShowClient(Trip t, IEnumerable<Fact> facts)
    {
        ClientName = t.ClientName;
        ClientFacts.Clear();
        foreach (var fact in facts) ClientFacts.Add(fact);
    }

    /// <summary>The schedule tab's rows, chips and notes for a trip.</summary>
    internal static (IReadOnlyList<ScheduleRow> Rows, IReadOnlyList<Chip> Chips, IReadOnlyList<ScheduleNote> Notes)
        ScheduleOf(Trip t, double cutoffHours)
    {
        static string At(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture) + "Z";
        var legs = Itinerary.Of(t);
        var now = AppClock.UtcNow;
        var rows = legs.Select((l, i) => new ScheduleRow(
            $"{i + 1}", $"{l.FromIcao} → {l.ToIcao}",
            "Ready from", At(l.WindowStartUtc), "by " + At(l.WindowEndUtc),
            l.WindowEndUtc < now ? "Muted" : "Info")).ToList();
        var chips = new List<Chip>();
        if (legs.Count > 1) chips.Add(new Chip($"{legs.Count} stops", "Info", "IconMapMarkerPath"));
        if (t.IsFerry) chips.Add(new Chip("Positioning", "Muted", "IconMapMarkerPath"));
        var notes = new List<ScheduleNote>();
        if (Itinerary.FuelStops(t) is { Count: > 0 } stops)
            notes.Add(new ScheduleNote("Fuel stops: " + string.Join(", ", stops), "Info", "IconGasStation"));
        if (legs.Count > 0 && cutoffHours > 0)
            notes.Add(new ScheduleNote($"Not in the air {cutoffHours:0} h after {At(Itinerary.EndsUtc(t))}, the trip is missed.",
                "Warn", "IconClockOutline"));
        return (rows, chips, notes);
    }
}
