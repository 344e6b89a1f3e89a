/*
 * Allocates each profit-and-loss ledger entry to an aircraft in the fleet and returns one figures
 * row per aircraft plus an untied remainder. Entries other than fuel are placed by the first rule that
 * fits: the flight's aircraft, a split over the trip's completed legs, a registration in the
 * description, or a hangar rental. Fuel entries are then split across the fleet's flights
 * in the window. The rows are built from the per-aircraft tallies and sorted by net result.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Reports;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System.Text.RegularExpressions;

namespace BelveRo.Data;

/// <summary>Financial statements — read-only over what is already captured.</summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Aircraft rows plus an "Untied" remainder (costs that named no aircraft).
    /// </summary>
    public async Task<(List<AircraftFigures> Aircraft, AircraftFigures? Untied)> IncomeStatementByAircraftAsync(
        SaveDbContext db, IReadOnlyList<LedgerEntry> pnl, IReadOnlyList<Aircraft> fleet, DateTime from, DateTime now, CancellationToken ct)
    {
        var ids = fleet.Select(a => a.Id).ToHashSet();
        // The date range is filtered in the database, but fleet membership is checked in memory
        // against the id set.
        var flights = (await db.FlightLogs.AsNoTracking()
                .Where(f => f.BlockInUtc >= from && f.BlockInUtc <= now).ToListAsync(ct))
            .Where(f => ids.Contains(f.AircraftId)).ToList();

        // Costs that name a flight ride to that flight's aircraft.
        var named = pnl.Where(e => e.FlightLogId != null).Select(e => e.FlightLogId!.Value).Distinct().ToList();
        var flightAircraft = named.Count == 0 ? new() : await db.FlightLogs.AsNoTracking()
                .Where(f => named.Contains(f.Id)).Select(f => new { f.Id, f.AircraftId })
                .ToDictionaryAsync(f => f.Id, f => f.AircraftId, ct);

        var tripIds = pnl.Where(e => e.TripId != null).Select(e => e.TripId!.Value).Distinct().ToList();
        // Only completed legs that have an aircraft are loaded, so a trip without such legs never
        // enters the trips map and its entries fall through to the later rules.
        var legs = tripIds.Count == 0
            ? new List<TripLeg>()
            : await db.TripLegs.AsNoTracking().Include(l => l.FlightLog)
                .Where(l => tripIds.Contains(l.TripId) && l.Status == LegStatus.Flown && l.AircraftId != null)
                .ToListAsync(ct);
        // A charter trip's costs pro-rate by its completed legs' flight-log
        // block hours.
        var trips = legs.Where(l => l.AircraftId is not null)
            .GroupBy(l => l.TripId)
            .ToDictionary(
                g => g.Key,
                g => g.GroupBy(l => l.AircraftId!.Value)
                    .Select(a => (Id: a.Key, Hours: a.Sum(l => BlockHours(l.FlightLog))))
                    .OrderBy(a => a.Id).ToList());
        var hangars = await db.HangarRentals.AsNoTracking().ToListAsync(ct);
        var tallies = fleet.ToDictionary(a => a.Id, _ => new Tally());
        var untied = new Tally();
        Tally Buckets(Guid id) => tallies.GetValueOrDefault(id) ?? untied;
        var plates = fleet.Select(a => a.Registration).Where(r => r.Length > 0).Distinct()
            .OrderByDescending(r => r.Length).ToList();
        // Longer registrations come first in the alternation, and the lookarounds stop a match
        // inside a longer run of letters, digits or hyphens. Matching is case-sensitive, so the
        // matched text is always one of the byTail keys.
        var tail = plates.Count == 0 ? null : new Regex(
            @"(?<![A-Za-z0-9-])(" + string.Join("|", plates.Select(Regex.Escape)) + @")(?![A-Za-z0-9-])",
            RegexOptions.CultureInvariant);
        // The first ACTIVE aircraft on this registration keeps its costs.
        var byTail = fleet.Where(a => a.Registration.Length > 0).GroupBy(a => a.Registration)
            .ToDictionary(g => g.Key, g => g.OrderByDescending(a => a.DeletedUtc is null).First().Id);
        foreach (var e in pnl.Where(e => e.Category != LedgerCategory.Fuel))
        {
            var flat = Statements.Section(e.Category) is StatementSection.Investing or StatementSection.Financing;
            // Investing and financing entries skip this rule so that a trip split takes precedence. They
            // go to their flight's aircraft only at the later check, when no trip applies.
            if (e.FlightLogId is Guid fid && !flat && flightAircraft.TryGetValue(fid, out var fa))
            { Buckets(fa).Add(e.Category, e.Amount); continue; }
            if (e.TripId is Guid trip && trips.TryGetValue(trip, out var shares))
            { Split(e.Amount, shares.Select(s => s.Hours).ToList(), (i, cut) => Buckets(shares[i].Id).Add(e.Category, cut)); continue; }
            if (e.FlightLogId is Guid lone && flightAircraft.TryGetValue(lone, out var member))
            { Buckets(member).Add(e.Category, e.Amount); continue; }
            // Only the first registration found in the description counts.
            var tagged = tail?.Match(e.Description) is { Success: true } m
                ? byTail[m.Value] : (Guid?)null;
            if (tagged is Guid owner) Buckets(owner).Add(e.Category, e.Amount);
            else if (e.Category == LedgerCategory.HangarRent && Hangar(hangars, e) is Guid rented)
                Buckets(rented).Add(e.Category, e.Amount);
            else untied.Add(e.Category, e.Amount);
        }
        // Fuel costs pro-rate by each aircraft's block hours weighted
        // by its burn density; with no flights to meter them they stay untied.
        var density = fleet.ToDictionary(a => a.Id, DensityOf);
        // Each weight is block hours times burn density. For example, 10 hours at density 1 and 5
        // hours at density 2 both weigh 10, so a cost splits evenly between them. Zero weights are
        // dropped, and ordering by id keeps the split repeatable.
        var burns = flights.GroupBy(f => f.AircraftId)
            .Select(b => (AircraftId: b.Key, Density: b.Sum(f => BlockHours(f) * density[b.Key])))
            .Where(b => b.Density > 0).OrderBy(b => b.AircraftId).ToList();
        foreach (var e in pnl.Where(e => e.Category == LedgerCategory.Fuel))
            if (burns.Count > 0) Split(e.Amount,
                burns.Select(b => b.Density).ToList(), (i, cut) => Buckets(burns[i].AircraftId).Add(e.Category, cut));
            else untied.Add(e.Category, e.Amount);

        // Per-hour profit is null when either the profit or the block hours is zero. Aircraft with
        // no flights, revenue or costs are dropped, and ties on net are broken by ordinal
        // registration.
        var rows = fleet.Select(a =>
        {
            var q = tallies[a.Id]; var net = q.Revenue + q.Flying + q.Fixed;
            var own = flights.Where(f => f.AircraftId == a.Id).ToList(); var hours = own.Sum(BlockHours);
            return new AircraftFigures(a.Id, a.Registration, a.Type?.Icao ?? "", a.DeletedUtc is not null,
                own.Count, hours, q.Revenue, q.Flying, q.Fixed, net,
                net == 0 || hours == 0 ? null : net / (decimal)hours);
        }).Where(r => r.Flights > 0 || r.Revenue != 0 || r.FlyingCosts != 0 || r.FixedCosts != 0)
        .OrderByDescending(r => r.Net).ThenBy(r => r.Registration, StringComparer.Ordinal).ToList();
        // The remainder row has no id, registration, flights or hours. Its net is the sum of its
        // revenue, flying and fixed totals, and it is null when nothing was left untied.
        return (rows, untied.Any ? new AircraftFigures(null, "", "", false, 0, 0,
            untied.Revenue, untied.Flying, untied.Fixed, untied.Revenue + untied.Flying + untied.Fixed, null) : null);
    }
}
