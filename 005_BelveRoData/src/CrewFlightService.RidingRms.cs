/*
 * Estimates the expected vertical and lateral ride vibration for an aircraft class from recent
 * aborted flights. It prefers the class's own flights, then all such
 * flights, then configured defaults, and keeps each result per class with its timestamp.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The jump-seat ride vibration aids for a ride on a given class's aircraft.
/// They are the RECENT RMS average from ABORTED FLIGHTS, which is the picture of what the fleet actually experiences. The class's own
/// flights are used first, then all such flights, else the configured default.
/// A missing lateral value is taken as 0. Cached ~1 h.
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task<(double V, double L)> GetRidingRmsAsync(
        AircraftClass cls, DateTime now, SaveDbContext db, CancellationToken ct)
    {
        // Age is measured against the caller's now, not the clock, so a now earlier than the
        // stored time still counts as fresh.
        if (_rides.TryGetValue(cls, out var c) && now - c.At < TimeSpan.FromHours(1))
            return (c.V, c.L);

        // The RECENT flights with a recorded vertical RMS that were logged as aborted: the picture of what it feels like (the fleet jump-seat
        // ride vibrations).
        var since = now.AddDays(-Math.Max(1, Ai.RideDays));
        // The look-back is at least one day even if the setting is zero or negative. The Company
        // filter is bypassed so every company's flights count. The join keeps only flights whose
        // type name matches a JetCardName, which supplies the class.
        var rows = await db.FlightLogs.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(f => f.BlockInUtc > since && f.RideVerticalRmsG != null
                        && f.Outcome == FlightOutcome.Aborted
                        && !f.IsSynthetic)
            .Join(db.AircraftTypes.AsNoTracking(), f => f.AircraftTypeName, t => t.JetCardName,
                  (f, t) => new { Cls = t.Class, V = f.RideVerticalRmsG!.Value, L = f.RideLateralRmsG ?? 0 })
            .ToListAsync(ct);

        var ownClass = rows.Where(r => r.Cls == cls).ToList();
        // Example: with a minimum of 5, three own-class flights and twelve overall use all twelve,
        // which include those three.
        var pick = ownClass.Count >= Ai.RideMinFlights ? ownClass
            : rows.Count >= Ai.RideMinFlights ? rows
            : null;
        // Missing lateral values entered as 0 still count, pulling L down.
        var result = pick is null
            ? (V: Ai.RideVerticalRmsG, L: Ai.RideLateralRmsG)
            : (V: Rms(pick.Select(r => r.V)), L: Rms(pick.Select(r => r.L)));

        // Default results are stored too, so they are reused for the hour even if flights arrive
        // meanwhile.
        _rides[cls] = (now, result.V, result.L);
        return result;
    }

    /// <summary>The root mean square of per-flight RMS values; 0 for none.</summary>
    private static double Rms(IEnumerable<double> values)
    {
        var list = values.ToList();
        return list.Count == 0 ? 0 : Math.Sqrt(list.Average(v => v * v));
    }
}
