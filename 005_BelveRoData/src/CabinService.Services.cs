/*
 * Builds the bookable cabin-service view for the first scheduled trip that has no captain. Before
 * the loop it loads the legs, aircraft, tail cabin, places, existing services and unsold owned
 * FBOs once. It then pairs each leg with its planned itinerary leg, making one row per cabin
 * request and listing the arrival FBOs with ownership and contract fuel price. One context serves
 * every read and is disposed on return.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Gathers the services a tail's cabin can deliver for a trip.</summary>
public sealed partial class CabinService : ICabinService
{
    public async Task<TripServices?> ServicesAsync(CancellationToken ct = default)
    {
        // When the feature is off, nothing is read from the database.
        if (!options.Enabled) return null;
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);

        Trip? trip = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .FirstOrDefaultAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct);
        // A missing, unscored or diverted trip offers no services.
        if (trip is not { } || !CabinRequests.IsScored(trip) || trip.DivertedAtIcao is not null) return null;

        IReadOnlyList<CabinRequest> requests = CabinRequests.Of(trip);
        Aircraft aircraft = await AircraftOfAsync(db, trip, ct);
        TailCabin tail = await TailAsync(db, aircraft, ct);

        // The planned legs of the trip.
        IReadOnlyList<ItineraryLeg> legs = Itinerary.Of(trip);

        // Both ends of every leg, by code — one round trip.
        Dictionary<string, Place> places = await PlacesAsync(db, legs.SelectMany(l => new[] { l.FromIcao, l.ToIcao })!, ct);

        // Every service already on the trip, in one query.
        List<Core.Domain.LegService> services = await db.LegServices.AsNoTracking()
            .Where(s => s.TripId == trip.Id)
            .ToListAsync(ct);

        // The FBOs still owned, for the ownership tags on the FBO choices.
        HashSet<string> owned = (await db.OwnedFbos.AsNoTracking()
            .Where(f => f.SoldUtc == null).Select(f => f.FboId).ToListAsync(ct)).ToHashSet();

        var legResults = new List<LegServices>();
        foreach (TripLeg leg in FirstLegsToFly(trip))
        {
            // The PLANNED leg, for the geometry and the weather forecast it flies in.
            ItineraryLeg plan = legs[(int)leg.Stop!.Value - 1];
            // Narrows the trip-wide service list to this leg so each row can find its existing
            // booking.
            List<Core.Domain.LegService> mine = [.. services.Where(s => s.LegId == leg.Id)];
            LegFacts facts = Facts(plan, tail, places, mine, false);
            Place? from = places.GetValueOrDefault(plan.FromIcao), to = places.GetValueOrDefault(plan.ToIcao);
            // The event room at the stop around the planned arrival, for this trip.
            EventRoom? room = slots is null
                ? null
                : await slots.RoomAsync(db, plan.ToIcao, plan.WindowStartUtc.AddHours(plan.BlockHours),
                    tripId: trip.Id, ct: ct);

            // Each request is read against the services already on the leg.
            List<ServiceRow> rows = [.. requests.Select(r => Row(r, facts, mine, leg, trip, aircraft, requests, from, to))];

            // The stop's contract fuel prices, by FBO id, shown beside each FBO choice.
            IReadOnlyDictionary<string, ContractFuelPrice>? deals = to is null ? null
                : (await fuel.QuoteAsync(to.Icao, ct)).Contract;

            legResults.Add(new LegServices(leg.Id, plan.FromIcao, plan.ToIcao, rows,
                to?.Fbos.Select(f => new FboChoice(f.Id, f.Name, owned.Contains(f.Id), to.Customs(options).Contains(f),
                    room?.Fbos.FirstOrDefault(x => x.FboId == f.Id) is { Full: true } ? "full for " + room.Crowd.Name : null,
                    deals?.GetValueOrDefault(f.Id)?.Contract)).ToList() ?? [],
                leg.ArrivalFboId));
        }

        // The flag is true when any row on any leg can be booked but is not booked yet.
        return new TripServices(trip.Id, legResults, legResults.Any(l => l.Rows.Any(r => r.CanBook && !r.Booked)));
    }

    /// <summary>One request's line on a leg: its result on the leg as booked, what the client pays
    /// for it, and whether it is booked or can be (bookable, not booked, and not excused here).</summary>
    private ServiceRow Row(CabinRequest r, LegFacts facts, IReadOnlyList<Core.Domain.LegService> mine, TripLeg leg, Trip trip,
        Aircraft? aircraft, IReadOnlyList<CabinRequest> requests, Place? from, Place? to)
    {
        var result = CabinRequests.OnLeg(r, facts, options);
        var booked = IsBooked(r, mine);
        var why = result switch
        {
            RequestResult.Met => "Laid on.",
            RequestResult.Part => "Only partly met on this leg.",
            RequestResult.Excused => "Not needed on this leg.",
            _ => IsBookable(r) ? "Not booked yet." : "The aircraft doesn't have it.",
        };
        return new ServiceRow(r, CabinRequests.Text(r), result, why,
            CabinRules.ClientPays(ListPrice(r, leg, trip, aircraft, from, to, requests, mine), options),
            booked, IsBookable(r) && !booked && result != RequestResult.Excused);
    }
}
