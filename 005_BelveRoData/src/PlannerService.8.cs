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
                            l.BlockOutUtc < to && l.BlockInUtc > from &&
                            l.Purpose != FlightPurpose.HubPowerImport)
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
}

/// <summary>
/// As a positional record, two instances with equal fields compare equal.
/// </summary>
public sealed record PlayerFlight(
    Guid Id, string Company, string CompanyCode, string FromIcao, string ToIcao,
    double Lat, double Lon, int AltitudeFt, int GroundSpeedKt, int HeadingDeg,
    string Phase, bool Suspended);
