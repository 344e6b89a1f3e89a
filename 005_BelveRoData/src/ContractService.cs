/*
 * The pieces of one turn of the charter-contract book: settling booked legs from their trips,
 * drawing further team legs, booking the legs now due and cancelling those too late to book, and
 * ending a contract for its missed flights. AdvanceAsync (ContractService.Gaps.cs) runs them.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Finance;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The contract engine. It signs contracts accepted on the exchange, books
/// their legs as they come due, settles the legs from their trips and pays
/// the legal fees out of the contract's escrow account.
/// </summary>
public sealed partial class ContractService : IContractService
{
    private readonly IDbContextFactory<SaveDbContext> dbFactory;
    private readonly CharterBoardService board;
    private readonly EventStore events;
    private readonly CharterOptions charter;
    private readonly EconomyOptions economy;
    private readonly ContractOptions options;
    private readonly ReputationOptions reputation;
    private readonly CharterDataFiles worldFiles;
    private readonly TimeProvider clock;
    private readonly ILogger<ContractService> log;
    private readonly TripService? trips;
    private readonly CompanyNewsLog? news;
    private readonly CabinOptions? cabin;
    private readonly Newswire? wire;
    private readonly AccountsOptions? accounts;
    readonly GameLock _game;

    const int ShuttleSample = 30;

    /// <summary>
    /// Each tuple pairs a lookup dictionary with a moment; all three stay null until something
    /// assigns them.
    /// </summary>
    IReadOnlyList<Team>? _teams;
    (DateTime At, Dictionary<string, int> Ids)? _corporate;
    (DateTime At, Dictionary<string, List<TeamGame>> Games)? _games;
    readonly List<(Guid ClientId, string? Icao, DateTime SinceUtc)> _told = [];

    /// <summary>
    /// Builds one unscheduled occurrence per distinct route in the contract's pattern. Slots that
    /// name an airport missing from world.Usable are dropped, and two slots on the same from/to
    /// pair give a single occurrence. The distance comes from both airports' coordinates.
    /// </summary>
    static List<ContractOccurrence> PatternLegs(Contract c, DrawWorld world) =>
        ContractSchedule.SlotsFromJson(c.PatternJson)
            .Where(s => world.Usable.ContainsKey(s.FromIcao) && world.Usable.ContainsKey(s.ToIcao))
            .Select(s => (s.FromIcao, s.ToIcao)).Distinct()
            .Select(l => new ContractOccurrence
            {
                ContractId = c.Id,
                FromIcao = l.FromIcao,
                ToIcao = l.ToIcao,
                DistanceNm = GeoMath.DistanceNm(
                    world.Usable[l.FromIcao].Latitude, world.Usable[l.FromIcao].Longitude,
                    world.Usable[l.ToIcao].Latitude, world.Usable[l.ToIcao].Longitude),
            })
            .ToList();

    /// <summary>
    /// Settles the booked legs from their trips: a leg whose booking is gone
    /// is cancelled, a leg whose trip has a result takes it, and a flown leg
    /// adds its passenger comfort to the contract.
    /// </summary>
    async Task ResultsAsync(SaveDbContext db, Contract c, List<ContractOccurrence> legs,
        Dictionary<Guid, Trip> trips, DateTime now, CancellationToken ct)
    {
        // Only booked legs are considered; legs that are scheduled or already settled are left
        // alone.
        foreach (var leg in legs.Where(o => o.Status == OccurrenceStatus.Booked))
        {
            // Without a linked trip in the loaded set, the leg cancels uncharged.
            if (leg.TripId is not { } tid || !trips.TryGetValue(tid, out var trip))
            {
                leg.Status = OccurrenceStatus.Cancelled;
                leg.Note = "Its booking is gone: not flown, not charged.";
                leg.SettledUtc = now;
                continue;
            }
            // Accepted and held trips are still ahead of their flight, so the leg stays booked.
            if (trip.Status is TripStatus.Accepted)
            {
                continue; // not flown yet
            }
            leg.Status = ContractRules.ResultOf(trip);
            leg.Penalty = trip.PenaltyAmount;
            leg.Note = trip.OutcomeNote;
            // When the trip has no settle time, the pass time is used.
            leg.SettledUtc = trip.SettledUtc ?? now;
            // Comfort counts only for flown or late legs that yield a rating. ComfortRated counts
            // the ratings summed into ComfortTotal.
            if (leg.Status is OccurrenceStatus.Flown or OccurrenceStatus.FlownLate
                && await ComfortAsync(db, trip, ct) is { } rating)
            {
                c.ComfortTotal += rating;
                c.ComfortRated++;
            }
        }
    }

    /// <summary>
    /// Realised comfort for the latest flown leg that has a flight log, priced
    /// against this contract's cabin; null when nothing has been flown yet
    /// (CHARTER-CONTRACTS.md "Passenger comfort").
    /// </summary>
    async Task<double?> ComfortAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Picks the highest-sequence occupied trip leg that has a flight log.
        var logId = await db.TripLegs.AsNoTracking()
            .Where(l => l.TripId == trip.Id && l.IsOccupied && l.FlightLogId != null)
            .OrderByDescending(l => l.Sequence).Select(l => l.FlightLogId).FirstOrDefaultAsync(ct);
        if (logId is null)
        {
            return null;
        }
        var log = await db.FlightLogs.AsNoTracking().FirstOrDefaultAsync(f => f.Id == logId, ct);
        if (log is null)
        {
            return null;
        }
        // The aircraft type is null if the aircraft row is gone; Rate still receives it, and its
        // null result leaves the leg unrated.
        var type = await db.Aircraft.AsNoTracking().Where(a => a.Id == log.AircraftId)
            .Select(a => a.Type).FirstOrDefaultAsync(ct);
        return PassengerComfort.Rate(log, reputation.Comfort, trip, type)?.Rating;
    }

    /// <summary>
    /// Cancels every scheduled or booked leg with the missed-flight note, releasing held trips, and
    /// ends the contract. RenewalDecidedUtc is kept if it was already set.
    /// </summary>
    static void EndForMisses(Contract c, List<ContractOccurrence> legs, Dictionary<Guid, Trip> trips,
        DateTime now)
    {
        var note = $"{Who(c)} ended the contract after {c.MissedCount} missed flights.";
        foreach (var leg in legs.Where(o => o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked))
        {
            if (leg.TripId is { } tid && trips.TryGetValue(tid, out var trip)
                                      && trip.Status == TripStatus.Accepted)
            {
                ContractRules.Release(trip, note);
                trip.SettledUtc = now;
            }
            leg.Status = OccurrenceStatus.Cancelled;
            leg.Note = note;
            leg.SettledUtc = now;
        }
        c.Status = ContractStatus.Ended;
        c.EndedUtc = now;
        c.EndNote = note;
        c.RenewalDecidedUtc ??= now;
    }

    /// <summary>
    /// Draws further season legs for the contract's team from the games now
    /// known. None once the contract has ended, or when it has no team or no
    /// profile for its class.
    /// </summary>
    async Task<IReadOnlyList<ContractOccurrence>> MoreGamesAsync(SaveDbContext db, Contract c,
        List<ContractOccurrence> legs, DrawWorld world, DateTime now, CancellationToken ct)
    {
        // With no team, a contract past EndsUtc or no profile for its class, no legs are drawn.
        if (c.Team is null || now >= c.EndsUtc
            || !world.Profiles.TryGetValue(c.MinClass, out var profile))
        {
            return [];
        }
        // The slate maps each team to its known games; a team not in it contributes an empty list.
        var slate = await TeamGamesAsync(db, now, ct);
        var games = slate.GetValueOrDefault(c.Team) ?? [];
        var more = ContractOffers.MoreSeasonLegs(
            c, legs, games, world.Usable, profile,
            charter, economy, options, await board.CountryAsync(c.OriginIcao, ct));
        // New legs take the contract's company before they are added to the context, and they are
        // saved with the rest of the pass.
        foreach (var m in more)
        {
            m.CompanyId = c.CompanyId;
        }
        db.ContractOccurrences.AddRange(more);
        if (more.Count > 0)
        {
            log.LogInformation("Contract {Key}: {Count} more legs for games now known", c.ContractKey, more.Count);
        }
        return more;
    }

    /// <summary>
    /// Overdue legs are cancelled first, so they can no longer be picked as due to book.
    /// </summary>
    async Task BookDueAsync(SaveDbContext db, Contract c, List<ContractOccurrence> legs, DateTime now,
        CancellationToken ct)
    {
        ReleaseOverdue(legs, now);
        // The due legs are gathered into a list before booking starts.
        foreach (var o in legs.Where(o => ContractRules.DueToBook(o, now, options)).ToList())
        {
            await ReleaseLegAsync(db, c, o, ct);
        }
    }

    /// <summary>
    /// A leg departing at 09:00 with a 3-hour departure window is cancelled once now passes 12:00.
    /// </summary>
    void ReleaseOverdue(IEnumerable<ContractOccurrence> legs, DateTime now)
    {
        // Past its departure window and still unbooked.
        foreach (var o in legs.Where(o => o.Status == OccurrenceStatus.Scheduled
                                          && o.DepartsUtc.AddHours(charter.DepartureWindowHours) < now))
        {
            o.Status = OccurrenceStatus.Cancelled;
            o.Note = "Due before it could be booked: not flown, not charged.";
            o.SettledUtc = now;
        }
    }

    /// <summary>
    /// True when the client holds another live trip (payable, accepted, done or held) that overlaps
    /// the given one in time.
    /// </summary>
    static async Task<bool> ClientBookedThenAsync(SaveDbContext db, Guid clientId, Trip trip,
        CancellationToken ct)
    {
        // Charter trips and client projects both count: a client holding a
        // project flight booked over this leg has left it too. The
        // contractor's own reservations are the contract's, not a client
        // booking.
        var others = await db.Trips.IgnoreQueryFilters(["Company"])
            .Where(t => t.ClientId == clientId && t.Id != trip.Id
                        && (t.Status == TripStatus.Completed || t.Status == TripStatus.Accepted)
                        && (t.ContractId == null || t.AgendaEntryId != null)).AsNoTracking()
            .Select(t => new Trip
            {
                Id = t.Id, Status = t.Status, ClientId = t.ClientId, OriginIcao = t.OriginIcao,
                DestinationIcao = t.DestinationIcao, DepartureWindowStartUtc = t.DepartureWindowStartUtc,
                DepartureWindowEndUtc = t.DepartureWindowEndUtc, DeadlineUtc = t.DeadlineUtc,
                EstimatedBlockHours = t.EstimatedBlockHours, DistanceNm = t.DistanceNm,
                ItineraryJson = t.ItineraryJson,
            })
            .ToListAsync(ct);
        // The projection carries only the fields copied above, which is what TripRules.Overlaps is
        // given to compare.
        return others.Any(t => TripRules.Overlaps(trip, t));
    }

    /// <summary>
    /// Finds the agenda entry for a leg within one project: the one with the same event id if the
    /// leg has one. Otherwise it takes the entry on the same route whose start is nearest the leg's
    /// departure, and returns null when none matches.
    /// </summary>
    static async Task<ClientAgendaEntry?> ProjectDateAsync(SaveDbContext db, Contract c,
        ContractOccurrence o, Guid projectId, CancellationToken ct)
    {
        var dates = await db.ClientAgendaEntries
            .Where(e => e.ProjectId == projectId && e.ClientId == c.ClientId).ToListAsync(ct);
        var eventId = o.EventId;
        return eventId is not null
            ? dates.FirstOrDefault(e => e.EventId == eventId)
            : dates.Where(e => e.PlaceIcao == o.ToIcao && e.OriginIcao == o.FromIcao)
                .MinBy(e => Math.Abs((e.StartUtc - o.DepartsUtc).TotalMinutes));
    }
}
