/*
 * Finds upcoming major events, loads the airport world, aircraft types, the tender keys already
 * posted for those events and the events held by live tender contracts, then builds new round-trip
 * tenders for each event. Every tender carries a key made from the event id, so keys already
 * present are skipped on later runs. Team and group trips collect in one list, which is then added
 * to the context together with bids from active operators in each trip's region. The context is
 * never saved here, so the caller must save it.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Posts speculative tenders around upcoming real events:
///
///   1. TEAM-TENDER JETS.  A visiting team whose home airport is in the
///      world gets a round trip to the venue, arriving a set number of hours
///      before the start and leaving a set number of hours after it. The
///      team itself is the client.
///
///   2. EVENT GROUP TENDERS.  A few round trips for every major event, each
///      from an airport within reach picked by weight, for a group of guests.
///
/// A tender already posted for an event is not posted again; operators in
/// the new tenders' regions bid on them.
/// </summary>
public sealed partial class TenderService : ITenderService
{
    public async Task RefreshAsync(SaveDbContext db, CancellationToken ct)
    {
        // Without a teams CSV the whole run stops, so group tenders are skipped too.
        if (_files.TeamsCsv == null) return;
        var now = Now;
        // Window example: with MinLeadDays 3 and PostDaysBefore 30, only events dated from three
        // to thirty days ahead are considered.
        var from = DateOnly.FromDateTime(now.AddDays(O.MinLeadDays));
        var to   = DateOnly.FromDateTime(now.AddDays(O.PostDaysBefore));
        var events = (await _events.ListAsync(from, to, ct)).Where(e => EventRules.IsMajor(e, _eventOptions)).ToList();
        if (events.Count == 0) return;

        var (airports, list) = await _board.AirportsAsync(ct);
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        var profiles = ClassProfiles.Build(types);
        var eventIds = events.Select(e => e.Id).ToList();
        // Keys look like "id:team:name" or "id:group:i", so this set marks every slot already
        // posted for these events.
        var existing = (await db.Trips.AsNoTracking()
            .Where(t => t.TenderKey != null && t.EventId != null
                && eventIds.Contains(t.EventId)).Select(t => t.TenderKey!).ToListAsync(ct))
            .ToHashSet();

        // Events already served by a live season contract get no team jet.
        var booked = await db.Contracts
            .Where(c => c.Kind == ContractKind.Season
                && (c.Status == ContractStatus.Offered || c.Status == ContractStatus.Tendered
                    || c.Status == ContractStatus.Active))
            .Select(c => c.Id).ToListAsync(ct);
        // When no tender contract is live, the occurrence query is skipped and no event counts as
        // covered.
        var covered = booked.Count == 0 ? new HashSet<string>() : (await db.ContractOccurrences
            .Where(o => booked.Contains(o.ContractId) && o.EventId != null)
            .Select(o => o.EventId!).ToListAsync(ct)).ToHashSet();

        // ToDictionary throws if two aircraft types share a JetCardName.
        var jetCards = types.ToDictionary(t => t.JetCardName);
        // Teams are read once and kept in the field for later calls.
        _teams ??= LoadTeams();
        var posted = new List<Trip>();

        foreach (var e in events)
        {
            // An event whose venue is not in the world gets neither team nor group tenders.
            if (!airports.TryGetValue(e.AirportIcao, out var venue)) continue;
            (double, string)? fee = EventRules.Tier(e, _eventOptions) is { PremiumPercent: > 0 } tier
                ? (tier.PremiumPercent, $"{e.Name} ({tier.Name}-tier)") : null;

            // The fee stays null unless the event's tier has a positive premium; otherwise it
            // carries that percent and a label for the tender.
            if (Tenders.IsTeamTender(e, O))
            {
                // Both teams must resolve, but only the away team flies, from its own home
                // airport.
                var away = EventRules.FindTeam(e.AwayTeam, e.League, _teams);
                var home = EventRules.FindTeam(e.HomeTeam, e.League, _teams);
                if (away is not null && home is not null
                    && !covered.Contains(e.Id)
                    && O.TeamParty.TryGetValue(away.League, out var teamPax)
                    && // Their home airport must exist in our world.
                       airports.TryGetValue(away.AirportIcao, out var visitingHome)
                    && TeamClass(profiles) is { } teamClassProfile)
                {
                    // For event "E1" and away team "Lions" the key is "E1:team:Lions".
                    var id = e.Id + ":team:" + away.Name;
                    // Passengers are capped by the class: a party of 40 with a MaxPax of 16 gives
                    // 16.
                    if (!existing.Contains(id) && Tenders.RoundTrip(
                        TenderKind.TeamCharter, visitingHome, venue, e.StartUtc.AddHours(-O.TeamArriveBeforeHours),
                        e.StartUtc.AddHours(O.TeamLeaveAfterHours), teamClassProfile.Class,
                        Math.Min(teamPax, teamClassProfile.MaxPax), teamClassProfile,
                        now, _options, _economy, await _board.CountryAsync(visitingHome.Icao, ct),
                        fee) is { } bus)
                    {
                        // The team itself is the client.
                        bus.TenderKey = id;
                        // The team's client record is found or created, so repeat team tenders
                        // share one client.
                        var who = await TeamClients.FindOrAddAsync(db, away, _board, ct);
                        bus.ClientId = who.Id;
                        bus.ClientName = who.Name;
                        bus.ClientCompany = who.Company;
                        bus.ClientGroup = who.Group;
                        posted.Add(await DressAsync(bus, e, ct));
                    }
                }
            }

            // Event groups, a few for every major event.
            if (!EventRules.IsMajor(e, _eventOptions)) continue;
            // Slot indexes start at zero, so an already posted slot keeps its key and is skipped
            // by index.
            var take = Tenders.GroupTenderCount(e, O);
            for (var i = 0; i < take; i++)
            {
                var kind = $"{e.Id}:group:{i}";
                if (existing.Contains(kind)) continue;
                // The seed comes from the slot key, and a given seed always yields the same
                // sequence, so a slot's airport, class and size follow from its key.
                var rng = new Random(StableSeed(kind));
                var candidates = list.Where(a => a.Icao != venue.Icao && GeoMath.DistanceNm(venue.Latitude, venue.Longitude, a.Latitude, a.Longitude)
                    is var nm && nm >= _options.MinTripDistanceNm && nm <= O.GroupOriginMaxNm).ToList();
                // If no airport lies within those distances of the venue, no origin exists and the
                // remaining slots are dropped.
                if (candidates.Count == 0) break;
                var where = Weighted(candidates.Select(a => (a, a.Weight)), rng);
                var that = Weighted(O.GroupClassWeights
                    .Select(kv => (ClassProfiles.FromRateKey(kv.Key), kv.Value)), rng);
                // A drawn class with no profile skips only this slot.
                if (!profiles.TryGetValue(that, out var p)) continue;
                // With GroupPax [8, 14], Next returns 8 to 14 inclusive, then MaxPax caps it; any
                // other shape uses MaxPax.
                int pax = O.GroupPax is [var lo, var hi]
                    ? Math.Min(p.MaxPax, rng.Next(lo, hi + 1)) : p.MaxPax;
                var arrive = EventTrips.ArriveBy(e, _options.Clients.EventTrips);
                // Departure is the last day's start plus EventHours plus the first StayAfterHours
                // entry, or 12 hours when that list is not a pair: EventHours 4 with [6, 10] gives
                // 10 hours.
                var stay = EventTrips.LastDayStart(e, _options.Clients.EventTrips)
                    .AddHours(_options.Clients.EventTrips.EventHours
                        + (_options.Clients.EventTrips.StayAfterHours is [var h, _] ? h : 12.0));
                if (Tenders.RoundTrip(TenderKind.EventGroup, where, venue, arrive, stay,
                    that, pax, p, now, _options, _economy,
                    await _board.CountryAsync(where.Icao, ct), fee) is not { } trip) continue;
                var names = _names ??= CharterBoardService.LoadNames(_files.ClientNamesJson);
                trip.TenderKey = kind;
                // The order of rng calls sets every later draw for this seed, so reordering them
                // changes which client and names a slot gets.
                if (rng.NextDouble() * 100 < O.KnownLeaderPercent
                    && await KnownClientAsync(db, where.Icao, rng, ct) is { } who)
                {
                    trip.ClientId = who.Id;
                    trip.ClientName = who.Name;
                    trip.ClientCompany = who.Company;
                    trip.ClientGroup = who.Group;
                }
                else
                {
                    trip.ClientCompany = names.CompanyPrefixes[rng.Next(names.CompanyPrefixes.Count)]
                        + " " + names.CompanySuffixes[rng.Next(names.CompanySuffixes.Count)];
                    var pool = names.PoolFor(where.Icao, rng, _options.Clients.ForeignNamePercent);
                    trip.ClientName = pool.First[rng.Next(pool.First.Count)] + " " + pool.Last[rng.Next(pool.Last.Count)];
                    // Sports and motorsport groups count as sports clients; every other category
                    // counts as VIP.
                    trip.ClientGroup = e.Category is EventCategory.Sports or EventCategory.Motorsport ? ClientGroup.Sports : ClientGroup.Vip;
                }
                trip.Type = EventTrips.TypeFor(e);
                posted.Add(await DressAsync(trip, e, ct));
            }
        }

        if (posted.Count > 0)
        {
            // Only regions of posted trips are needed, so operators are loaded for just those.
            var regions = posted.Select(t => t.RegionId).OfType<string>().Distinct().ToList();
            var fleet = await db.Operators.AsNoTracking()
                .Include(o => o.Fleet)
                .Where(o => o.FoldedUtc == null && regions.Contains(o.RegionId))
                .ToListAsync(ct);
            foreach (var trip in posted)
            {
                db.Trips.Add(trip);
                // Only unfolded operators in the trip's own region are passed in to bid.
                AddNpcBids(db, trip, fleet.Where(o => o.RegionId == trip.RegionId).ToList(), jetCards);
            }
            _logger.LogInformation("Tenders: posted {Count} ({Team} team charters, {Group} event groups)",
                posted.Count, posted.Count(t => t.TenderKind == TenderKind.TeamCharter),
                posted.Count(t => t.TenderKind == TenderKind.EventGroup));
        }
    }
}
