/*
 * Finishes a planner view by loading flight logs whose block times overlap a clamped window,
 * reaching back at most 90 days and never past the view's now, then attaching them to every lane
 * through AttachActuals. The database context lives only for the query.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Builds the planner visual model plus the actually flown legs: each lane of the view gets
/// the flown history that overlaps the shown window attached to it.
/// </summary>
public sealed partial class PlannerService : IPlannerService
{
    private async Task<PlannerView> Finish(
        PlannerView view, DateTime fromUtc, DateTime? toUtc, CancellationToken ct)
    {
        var now = view.NowUtc;
        // Example: a request starting 120 days ago starts at now minus 90 days, and a missing or
        // future end becomes now.
        var from = fromUtc < now.AddDays(-90) ? now.AddDays(-90) : fromUtc;
        var to = toUtc is { } t && t < now ? t : now;
        // An empty or inverted window skips the database and returns the view as given.
        if (from >= to) return view;

        IReadOnlyList<FlownRow> flown;
        await using (var db = await _saves.CreateDbContextAsync(ct))
        {
            // The captured flown history (one save's worth, bounded).
            flown = await db.FlightLogs.AsNoTracking()
                .Where(l => l.BlockOutUtc != null && l.BlockInUtc != null &&
                            l.BlockOutUtc < to && l.BlockInUtc > from)
                .OrderByDescending(l => l.BlockOutUtc)
                .Take(MaxFlown)
                .Select(l => new FlownRow(l.Id, l.AircraftId, l.CaptainId, l.CopilotId, l.Purpose,
                    l.DepartureIcao, l.ArrivalIcao, l.BlockOutUtc!.Value, l.BlockInUtc!.Value))
                .ToListAsync(ct);
        }

        if (flown.Count == 0) return view;
        var lanes = view.Lanes.Select(lane => AttachActuals(lane, flown)).ToList();
        // The with copy keeps every other view member and replaces only the lanes.
        return view with { Lanes = lanes };
    }

    /// <summary>
    /// The lane with a block for each flown leg that is its own: an aircraft lane takes its
    /// aircraft's flights, a pilot lane those the pilot flew as captain or first officer, and
    /// your own lane those flown with no hired captain. Each block opens its flight log.
    /// </summary>
    private static PlanLane AttachActuals(PlanLane lane, IReadOnlyList<FlownRow> flown)
    {
        var own = flown.Where(f => lane.Kind == "aircraft" ? f.AircraftId == lane.Id
            : lane.Id is { } pilot ? f.CaptainId == pilot || f.CopilotId == pilot
            : f.CaptainId is null).ToList();
        if (own.Count == 0) return lane;
        var blocks = lane.Blocks.Concat(own.Select(f => new PlanBlock("flown", f.OutUtc, f.InUtc,
            f.FromIcao + " → " + f.ToIcao, "flown", FlightLogId: f.Id)));
        return lane with { Blocks = blocks.OrderBy(b => b.FromUtc).ToList() };
    }
}
