/*
 * Works out how much room each FBO at a crowded field has on a given day, and uses that to place,
 * move or carry over the slots a trip holds. The room comes from the saved crowds, the saved
 * slots, unsaved slots added or handed over, and a fuel quote. RoomAsync is the common step: HoldAsync,
 * DispatchNoteAsync and MoveAsync read it through the caller's context, add or change EventSlot
 * rows without saving, and leave SaveChanges to the caller. Since unsaved Added slots count, a
 * slot placed earlier in the same unit of work already shrinks the room seen by later calls. With
 * disruption options disabled, every entry point returns null, an empty list or nothing.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// FBO event crowding: while an event crowds a field, each of its FBOs has a
/// limited number of slots per day, shared between the NPC share of the crowd
/// and the slots trips hold there. The room is derived each time it's asked
/// (EventSlots), so there is nothing to plan and nothing to go stale.
/// </summary>
public sealed class EventSlotService(
    IDbContextFactory<SaveDbContext> saveFactory,
    EventCrowdService crowds,
    FuelService fuel,
    DisruptionOptions options,
    TimeProvider time,
    ILogger<EventSlotService> logger,
    EconomyOptions? economy = null)
{
    /// <summary>The trip statuses still holding a room.</summary>
    private static readonly TripStatus[] Holding =
        [TripStatus.Accepted, TripStatus.Completed, TripStatus.Booked, TripStatus.Completed];
    /// <summary>The off-field / overflow overhead for a class at a closed field.</summary>
    public decimal OverflowFee(AircraftClass cls, EventCrowd crowd) =>
        economy is null ? 0 : EventCrowds.OverflowFee(economy.FeesFor(cls), crowd, O);

    /// <summary>
    /// Whether a trip holds a slot at the field on a day, at any of its FBOs.
    /// </summary>
    internal Task<bool> HoldsAsync(SaveDbContext db, Guid tripId, string icao, DateOnly day, CancellationToken ct) =>
        db.EventSlots.AnyAsync(s => s.TripId == tripId && s.AirportIcao == icao && s.Day == day, ct);

    /// <summary>
    /// Shorthand for the event crowd settings, which are passed to every EventCrowds and EventSlots
    /// helper.
    /// </summary>
    private EventCrowdOptions O => options.Events;

    /// <summary>
    /// The field's room on an arrival day, or null when no event crowds it.
    /// With a trip given, each FBO also tells whether that trip holds it.
    /// </summary>
    public async Task<EventRoom?> RoomAsync(string icao, DateTime arrivalUtc, Guid? tripId = null, CancellationToken ct = default)
    {
        // Opens a short-lived context of its own, so callers outside a unit of work can read the
        // room without holding one.
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        return await RoomAsync(db, icao, arrivalUtc, tripId, ct);
    }

    internal async Task<EventRoom?> RoomAsync(SaveDbContext db, string icao, DateTime arrivalUtc, Guid? tripId, CancellationToken ct)
    {
        // Null here means the same as "no crowd", so callers can't tell a disabled feature from a
        // quiet field.
        if (!options.Enabled) return null;
        var day = EventSlots.Day(arrivalUtc);
        // The crowd service picks the event crowding this field at the arrival, if any.
        var crowd = await crowds.AtAsync(icao, arrivalUtc, ct);
        if (crowd is null) return null;
        // The field's FBOs and tier come with its fuel quote; each FBO has the tier's slots a day.
        var quote = await fuel.QuoteAsync(icao, ct);
        var capacity = EventSlots.Capacity(quote.Setup.Tier, O);
        var all = await db.EventSlots.AsNoTracking()
            .Where(s => s.AirportIcao == icao && s.Day == day).ToListAsync(ct);
        // Slots added or changed (a carried-over slot's new trip) in this context but not saved yet
        // count as held too.
        var held = db.ChangeTracker.Entries<EventSlot>()
            .Where(e => e.State is EntityState.Added or EntityState.Modified)
            .Select(e => e.Entity).ToList();
        // Saved rows whose Id matches a tracked entry are dropped, so a slot is never counted
        // twice. Tracked slots at other fields or days are filtered out before they are appended.
        if (held.Count > 0)
        {
            all = [.. all.Where(s => s.AirportIcao == icao && s.Day == day && held.All(h => h.Id != s.Id)), .. held
                .Where(s => s.AirportIcao == icao && s.Day == day)];
        }
        // Owned FBOs first, then the contract FBO, then the rest.
        var fbos = quote.Prices
            .OrderByDescending(p => quote.IsOwned(p.Fbo.Id))
            .ThenByDescending(p => quote.IsContract(p.Fbo.Id))
            .Select(p => new FboRoom(p.Fbo.Id, p.Fbo.DisplayNameOverride ?? p.Fbo.Name, capacity,
                EventSlots.NpcTaken(p.Fbo.Id, day, crowd, capacity, O)
                    + all.Count(s => s.FboId == p.Fbo.Id),
                tripId is { } id && all.Any(s => s.FboId == p.Fbo.Id && s.TripId == id))).ToList();
        return new EventRoom(icao, day, crowd, fbos);
    }

    public async Task<string?> CrowdLineAsync(string icao, CancellationToken ct = default)
    {
        var now = time.GetUtcNow().UtcDateTime;
        // Asks for the room as if arriving now, so the line describes today's crowding.
        if (!options.Enabled || await RoomAsync(icao, now, ct: ct) is not { } room) return null;
        var span = EventCrowds.Span(room.Crowd.Event, O);
        var rules = room.Crowd.Rules;
        // Invariant culture keeps the date and multiplier format fixed; span.Item2 supplies the
        // end date of the event's span.
        var tail = string.Create(CultureInfo.InvariantCulture,
            $"{room.Crowd.Name} crowds {icao} until {span.Item2.ToString("ddd d MMM", CultureInfo.InvariantCulture)}: stop fees ×{rules.FeeMultiplier:0.#}");
        if (rules.FuelSurchargeUsd > 0)
            tail += string.Create(CultureInfo.InvariantCulture, $", fuel +${rules.FuelSurchargeUsd:0.00} a gallon");
        if (room.Fbos.Count > 0)
            tail += $"; {room.Fbos.Count(f => f.Full)} of {room.Fbos.Count} FBO{(room.Fbos.Count == 1 ? "" : "s")} full today";
        return tail + ".";
    }

    /// <summary>
    /// Holds a slot at every crowded field on the trip's itinerary that the
    /// trip doesn't hold yet: the arrival FBO of the occupied leg that stops
    /// there if it has room, else the first FBO with any left. That leg's
    /// arrival FBO then follows the slot. A field with every FBO full gets a
    /// note instead; empty when nothing was full.
    /// </summary>
    internal async Task<IReadOnlyList<string>> HoldAsync(SaveDbContext db, Trip trip, Guid companyId, CancellationToken ct, AircraftClass? flownIn = null)
    {
        // Freelance trips never hold event slots, so they get no notes.
        if (!options.Enabled || trip.IsFreelance) return [];
        var notes = new List<string>();
        var legs = Itinerary.Of(trip);
        for (var i = 0; i < legs.Count; i++)
        {
            var leg = legs[i];
            // Expected arrival is the leg's window start plus its block hours; this instant picks
            // the event day.
            var at = leg.WindowStartUtc.AddHours(leg.BlockHours);
            var room = await RoomAsync(db, leg.ToIcao, at, trip.Id, ct);
            // A field where the trip already holds any FBO that day is skipped, so each field and
            // day gets at most one new slot.
            if (room is null || room.Fbos.Count == 0 || room.Fbos.Any(f => f.HeldByTrip)) continue;
            // Itinerary index i matches Stop i + 1; only the first occupied trip leg, by Sequence,
            // that stops there gets its arrival FBO moved.
            var tieDown = trip.Legs.Where(l => l.IsOccupied && l.Stop == i + 1)
                .OrderBy(l => l.Sequence).FirstOrDefault();
            // Without a matching leg the first test never matches, so the choice falls to the
            // first FBO with room, in RoomAsync's owned, contract, rest order.
            var fbo = room.Fbos.FirstOrDefault(f => f.FboId == tieDown?.ArrivalFboId && !f.Full)
                ?? room.Fbos.FirstOrDefault(f => !f.Full);
            if (fbo is null)
            {
                // The fee uses the class actually flown if given, else the trip's minimum class;
                // it is zero without economy options.
                notes.Add(room.AllFullNote(OverflowFee(flownIn ?? trip.MinClass, room.Crowd)));
                continue;
            }
            // Left unsaved; the next RoomAsync in this loop counts it as Added, so a later leg
            // into the same field and day skips rather than booking twice.
            db.EventSlots.Add(new EventSlot
            {
                TripId = trip.Id, CompanyId = companyId, AirportIcao = leg.ToIcao,
                FboId = fbo.FboId, Day = room.Day, EventId = room.Crowd.Event.Id,
            });
            if (tieDown is not null)
            {
                // The old FBO is kept so SheetFollowsAsync receives both the previous and the new
                // arrival FBO.
                var from = tieDown.ArrivalFboId;
                tieDown.ArrivalFboId = fbo.FboId;
                await TripService.SheetFollowsAsync(db, trip, tieDown, from, fbo.FboId, time.GetUtcNow().UtcDateTime, ct);
            }
            logger.LogInformation("Event slot held at {Fbo}, {Icao} on {Day} for {Event}: {Route}",
                fbo.Name, leg.ToIcao, room.Day, room.Crowd.Name, Itinerary.Route(trip, "->"));
        }
        return notes;
    }

    /// <summary>
    /// A continuation arrives in the window its aircraft is at the field:
    /// the room follows the trip to the day it starts there.
    /// </summary>
    internal async Task CarryOverAsync(SaveDbContext db, Trip from, Trip to, CancellationToken ct)
    {
        if (!options.Enabled) return;
        // Builds the (field, day) pairs the continuation arrives at, using the same
        // window-plus-block arrival rule as HoldAsync.
        var later = Itinerary.Of(to).Select(p => (p.ToIcao,
            day: EventSlots.Day(p.WindowStartUtc.AddHours(p.BlockHours)))).ToHashSet();
        // Only slots whose field and day the continuation also reaches change owner; the rest stay
        // with the original trip. The rows are tracked, so the caller's save persists the change.
        foreach (var e in await db.EventSlots.Where(s => s.TripId == from.Id).ToListAsync(ct))
            if (later.Contains((e.AirportIcao, e.Day))) e.TripId = to.Id;
    }

    /// <summary>
    /// Puts a trip's own room on an FBO of its choice - a pinned arrival FBO
    /// from the sheet. Null on success or when nothing applies; a rejection
    /// reason when the chosen FBO is full.
    /// </summary>
    internal async Task<string?> MoveAsync(SaveDbContext db, Trip trip, TripLeg leg, string toIcao, DateTime arrivalUtc, string fboId, CancellationToken ct)
    {
        if (!options.Enabled || await RoomAsync(db, toIcao, arrivalUtc, trip.Id, ct) is not { } room) return null;
        var fbo = room.Fbos.FirstOrDefault(f => f.FboId == fboId);
        // An FBO not in the room list, or one the trip already holds, is a no-op rather than an
        // error.
        if (fbo is null) return null;
        if (fbo.HeldByTrip) return null;
        if (fbo.Full) return $"{fbo.Name} is full for {room.Crowd.Name}: pick another FBO, or a field nearby.";
        // The trip's existing slot at this field and day is moved to the new FBO, not duplicated,
        // so it keeps one slot there.
        var slot = await db.EventSlots.FirstOrDefaultAsync(s => s.TripId == trip.Id && s.AirportIcao == toIcao && s.Day == room.Day, ct);
        if (slot is not null) slot.FboId = fboId;
        else db.EventSlots.Add(new EventSlot
        {
            TripId = trip.Id, CompanyId = trip.CompanyId ?? Guid.Empty, AirportIcao = toIcao,
            FboId = fboId, Day = room.Day, EventId = room.Crowd.Event.Id,
        });
        return null;
    }

    /// <summary>
    /// Books the room the trip's arrival dispatch asks for, on the day the
    /// aircraft is expected at the field: a held FBO needs nothing; otherwise
    /// the leg's arrival FBO if it has room, else the first FBO with any left.
    /// Every FBO full is returned as a note with the overflow fee.
    /// Null when nothing should be noted.
    /// </summary>
    internal async Task<string?> DispatchNoteAsync(SaveDbContext db, Trip trip, TripLeg leg, double? plannedBlockMinutes, CancellationToken ct, AircraftClass? flownIn = null)
    {
        if (!options.Enabled || trip.IsFreelance || trip.CompanyId is not { } companyId) return null;
        // Planned block minutes win when given: 90 minutes gives an arrival 1.5 hours from now;
        // otherwise the trip's estimated block hours are used.
        var arrivalUtc = time.GetUtcNow().UtcDateTime.AddHours(plannedBlockMinutes is { } m ? m / 60.0 : trip.EstimatedBlockHours);
        if (await RoomAsync(db, leg.ToIcao, arrivalUtc, trip.Id, ct) is not { } room || room.Fbos.Count == 0
            || room.Fbos.Any(f => f.HeldByTrip)) return null;
        var fbo = room.Fbos.FirstOrDefault(f => f.FboId == leg.ArrivalFboId && !f.Full)
            ?? room.Fbos.FirstOrDefault(f => !f.Full);
        // Nothing is booked when every FBO is full; the caller only gets the note with the
        // overflow fee.
        if (fbo is null) return room.AllFullNote(OverflowFee(flownIn ?? trip.MinClass, room.Crowd));
        db.EventSlots.Add(new EventSlot
        {
            TripId = trip.Id, CompanyId = companyId, AirportIcao = leg.ToIcao,
            FboId = fbo.FboId, Day = room.Day, EventId = room.Crowd.Event.Id,
        });
        // On an occupied leg the arrival FBO follows the slot.
        if (leg.IsOccupied)
        {
            var from = leg.ArrivalFboId;
            // Set before SheetFollowsAsync so the leg already shows the new FBO when the sheet is
            // updated.
            leg.ArrivalFboId = fbo.FboId;
            await TripService.SheetFollowsAsync(db, trip, leg, from, fbo.FboId, time.GetUtcNow().UtcDateTime, ct);
        }
        return null;
    }
}
