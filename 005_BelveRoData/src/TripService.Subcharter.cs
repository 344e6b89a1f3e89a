/*
 * Settling a sub-chartered trip cancels its open empty legs, makes passenger legs from the
 * itinerary if none are open, and lands them in sequence order on the plan's times until
 * TripRules.Land returns a settlement. That settlement is booked with the standing the callback
 * earns and returned with its words appended. The dispatch link reads the active trip untracked
 * from a fresh context and returns null when there is nothing to plan.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Settles a trip that another operator flew: the empty legs that never flew are dropped, the
    /// passenger legs take the operator's times in turn until one of them settles the trip, and
    /// the result is booked with the standing the operator earned for it.
    /// </summary>
    internal async Task<TripSettlement> SettleSubcharterAsync(
        SaveDbContext db,
        Trip trip,
        SubcharterPlan plan,
        Func<TripOutcome, Trip, SubcharterStanding> standing,
        CancellationToken ct)
    {
        // Nobody flies the repositioning legs any more; the operator brings its own aircraft.
        foreach (var leg in trip.Legs.Where(l => !l.IsOccupied
            && l.Status is LegStatus.Pending or LegStatus.Dispatched))
            leg.Status = LegStatus.Voided;

        // Collected after the cancellation pass and sorted by Sequence, so landing follows flight
        // order over still-open passenger legs only.
        var occupied = trip.Legs
            .Where(l => l.IsOccupied && l.Status is LegStatus.Pending or LegStatus.Dispatched)
            .OrderBy(l => l.Sequence)
            .ToList();

        // A trip without passenger legs yet gets them from its itinerary.
        if (occupied.Count == 0)
        {
            var itinerary = Itinerary.Of(trip);
            // New legs continue after the highest existing sequence: with a maximum of 3 and two
            // itinerary entries they get 4 and 5, while Stop counts from 1 within the itinerary.
            var sequence = trip.Legs.Count == 0 ? 0 : trip.Legs.Max(l => l.Sequence);
            for (var i = 0; i < itinerary.Count; i++)
            {
                var added = new TripLeg
                {
                    TripId = trip.Id,
                    CompanyId = trip.CompanyId ?? Guid.Empty,
                    Sequence = ++sequence,
                    FromIcao = itinerary[i].FromIcao,
                    ToIcao = itinerary[i].ToIcao,
                    IsOccupied = true,
                    Stop = i + 1,
                    Status = LegStatus.Dispatched,
                    WindowStartUtc = itinerary[i].WindowStartUtc,
                    WindowEndUtc = itinerary[i].WindowEndUtc
                };
                trip.Legs.Add(added);
                // Each new leg joins both the trip's collection and the context, so it is tracked
                // for insertion and also landed below.
                db.TripLegs.Add(added);
                occupied.Add(added);
            }
        }
        // An existing block-out time is kept; an empty plan leaves it unset.
        trip.FirstBlockOutUtc ??= plan.Legs.FirstOrDefault()?.LeavesUtc;

        // Then the legs go by in turn, each on the operator's times.
        TripSettlement? carried = null;
        // The loop stops at the first leg whose landing yields a settlement, leaving any later
        // legs untouched.
        for (var i = 0; i < occupied.Count && carried is null; i++)
        {
            // Plan legs pair with occupied legs by index; if the plan is shorter, its last leg's
            // times repeat, so with three occupied legs and two plan legs the third reuses plan
            // leg 1.
            var flown = plan.Legs[Math.Min(i, plan.Legs.Count - 1)];
            occupied[i].BlockOutUtc = flown.LeavesUtc;
            occupied[i].AircraftId = null;
            carried = TripRules.Land(trip, occupied[i], occupied[i].ToIcao, true, null,
                flown.LandedUtc, _money).Item2;
        }
        if (carried is null)
            throw new InvalidOperationException(
                $"The sub-chartered trip {trip.Id} didn't settle at its last leg.");

        // Only a Completed outcome that TripRules.LateWithoutReason flags is downgraded; every
        // other outcome passes through.
        var outcome = carried.Outcome == TripOutcome.Delivered && TripRules.LateWithoutReason(trip)
            ? TripOutcome.DeliveredLate
            : carried.Outcome;

        var earned = standing(outcome, trip);
        await SettleAsync(db, trip, carried, null, false,
            new ContractStanding(earned.Loyalty, earned.Reputation), ct);
        // The standing's words are added to the note with their first letter capitalised and a
        // closing full stop.
        return carried with { Note = $"{carried.Note} {char.ToUpperInvariant(earned.Words[0])}{earned.Words[1..]}." };
    }

    /// <inheritdoc />
    public async Task<string?> SimBriefLinkAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
        // A diverted trip, like a missing one, yields no link.
        if (trip?.DivertedAtIcao is not null) return null;
        var next = trip is null ? null : TripRules.NextLeg(trip);
        if (next is null) return null;
        // A trip with a next leg but no aircraft is an error, not a null result.
        var aircraft = await AircraftForAsync(db, trip!, ct)
            ?? throw new InvalidOperationException("No aircraft for this trip.");
        // SingleAsync expects exactly one company row and throws otherwise.
        var airline = await db.Companies.Select(c => c.AirlineCode).SingleAsync(ct);
        // A negative relief requirement is passed on as zero.
        return SimBriefDispatchLink.Build(trip!, next, aircraft, aircraft.Type, airline, Now,
            await SimBriefBagsKgAsync(db, trip!, next, aircraft.Type, ct),
            Math.Max(0, (await ReliefNeededAsync(db, trip!, next, aircraft.Type, ct)).Needed));
    }
}
