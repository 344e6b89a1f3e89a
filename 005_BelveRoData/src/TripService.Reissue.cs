/*
 * Moves a booking that hasn't started onto another fleet aircraft. It refuses freelance,
 * subchartered, crewed and under-way trips, then checks cabin class, owner rules and eligibility.
 * Each refusal comes back as a list of messages, and an empty list means the move was saved. Only
 * charter legs take the new aircraft id, and a news entry is added after the save.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService
{
    /// <summary>
    /// Moves a booked trip onto a different aircraft.
    ///
    /// What it deliberately does NOT do: move a trip that is under way, that
    /// one of the company's crews holds, or that an operator is flying.
    /// </summary>
    public async Task<IReadOnlyList<string>> MoveToAircraftAsync(
        Guid tripId,
        Guid aircraftId,
        CancellationToken ct = default)
    {
        // The handle is disposed when the method returns, so every check and the save run while it
        // is held.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // Legs are loaded because both the under-way check and the leg update below read them.
        var trip = await db.Trips.Include(t => t.Legs).SingleOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip is null || trip.Status != TripStatus.Booked || trip.IsFreelance)
            return new[] { "That isn't one of your bookings." };
        if (trip.SubcharterId is not null)
            return new[] { "An operator is flying it." };
        if (trip.CaptainId is not null)
            return new[] { "It's with one of your crews: recall it first." };
        if (trip.FirstBlockOutUtc is not null || trip.Legs.Any(l => l.BlockOutUtc is not null))
            return new[] { "It's under way." };

        var aircraft = await db.Aircraft.Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
        var newType = aircraft?.Type;
        if (newType is null)
            return new[] { "That aircraft isn't in the fleet." };
        // The aircraft can't be null here, since newType was read from it.
        if (trip.BookedAircraftId == aircraft!.Id)
            return new[] { $"It's booked on {aircraft.Registration} already." };

        // The current aircraft is loaded untracked and only read, for its class and for its
        // registration in the news line.
        var current = trip.BookedAircraftId is { } ownId
            ? await db.Aircraft.AsNoTracking().Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == ownId, ct)
            : null;
        // The class comes from the currently booked aircraft's type. It falls back to
        // trip.MinClass when no aircraft is booked or the booked one isn't found.
        var requiredClass = current?.Type?.Class ?? trip.MinClass;

        if (newType.Class < requiredClass)
            return new[]
            {
                $"{aircraft.Registration} is smaller than the class it's booked in: " +
                $"it needs {ClassProfiles.WithArticle(requiredClass)} or larger."
            };

        if (trip.IsOwnerTrip && aircraft.Tenure == AircraftTenure.Managed && aircraft.ManagementId != trip.ManagementId)
            return new[] { "An owner's trip flies on their own aircraft or one of the company's, never another owner's." };

        // Check against the cabin it would end up with, or the owner's own
        // earlier choice veto the move that's meant to fix it.
        CabinOptions? config = _cabinRules;
        // The cabin stays null when cabin options are missing or disabled, and Evaluate then
        // receives a null cabin.
        TailCabin? cabin = config is null || !config.Enabled
            ? null
            : await WithSquawksAsync(
                db,
                aircraft,
                CabinRules.Tail(
                    aircraft,
                    await CabinFitted.FittedToAsync(db, aircraft, ct),
                    config),
                ct);

        // The check stays null when no management service is set.
        ManagedCharterCheck? check = null;
        if (_management is { })
            check = await ManagementService.CharterCheckAsync(db, aircraft, trip, ct);

        var blockers = CharterEligibility.Evaluate(
            trip,
            newType,
            _charter,
            _money.UpgradeBonus.MaxPercent,
            cabin,
            _cabinRules,
            check,
            _managementRules).Blockers.ToList();

        // Nothing has been changed or saved yet, so a refused move leaves the trip untouched.
        if (blockers.Count > 0)
            return blockers;

        // This runs while trip.BookedAircraftId still points at the old aircraft.
        await RequoteForAircraftAsync(trip, aircraft, db, ct, true);

        // The result only decides whether the crew sentence is added to the news entry.
        var crewMoved = CrewQueues.Moved(trip);

        trip.BookedAircraftId = aircraft.Id;

        // Charter legs carry the booked aircraft's id; a ferry leg is the
        // company's own aircraft and stays put.
        foreach (var leg in trip.Legs.Where(l => l.IsOccupied))
            leg.AircraftId = aircraft.Id;

        trip.UpdatedUtc = Now;
        // One save commits the requote, the booked aircraft and the leg changes together.
        await db.SaveChangesAsync(ct);

        // No entry is written when _news is null. The "off" part appears only when a previous
        // aircraft was found.
        _news?.Add(trip.CompanyId!.Value,
            $"{Itinerary.Route(trip, " → ")} moved to {aircraft.Registration}" +
            (current is null ? "." : $", off {current.Registration}.") +
            (crewMoved ? " Its crew is checked for it again within the minute." : ""),
            Now);

        return Array.Empty<string>();
    }
}
