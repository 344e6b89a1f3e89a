/*
 * Turns a trip's crew flight plan into its start time and booking ids, moving the aircraft copy to
 * the plan's home and warning when the start is too late.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    public async Task<(DateTime? StartUtc, string Note, IReadOnlySet<Guid> BookingIds)> BeforeItAsync(
        SaveDbContext db, Trip trip, Aircraft jetCopy, CancellationToken ct)
    {
        var plan = await BeforeItAsync(db, trip, jetCopy.Id, ct);
        // With no plan, all three values come back null and the aircraft copy is left unchanged.
        if (plan is null) return (null, null, null);

        var latest = TripTimings.Of(trip, Now, economy.Penalties).LatestStartUtc;
        jetCopy.LocationIcao = plan.Value.Home;
        var note = plan.Value.StartUtc > latest
            ? string.Create(Inv, $"{plan.Value.Name}. This booking must leave by {latest:ddd dd MMM HH:mm}Z: queue it in another aircraft.")
            : null;
        return (plan.Value.StartUtc, note, plan.Value.BookingIds);
    }
}
