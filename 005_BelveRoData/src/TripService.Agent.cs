/*
 * Handles relief pilots and riders on the active charter, plus the checks and booking for taking a
 * charter. The public reads each open their own context, pick the active trip through ActiveQuery,
 * and return an empty list when there is no trip, leg or aircraft. The private helpers take the
 * caller's SaveDbContext and only change tracked entities, so the caller saves. After a leg is flown, ReliefFlewAsync pays the
 * relief pilots and RidersFlewAsync moves booked riders or cancels their tickets.
 * UndercutBlockersAsync collects every reason a charter can't be taken with a given jet, and
 * BookWonAsync books a won charter at a capped price.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Management;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Relief seats, riders on the charter's own legs, and the checks and booking of a won charter.
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <summary>
    /// The crew who could ride along as relief pilots on the charter's next leg.
    /// </summary>
    public async Task<IReadOnlyList<ReliefSeatView>> ReliefPilotsAsync(CancellationToken ct = default)
    {
        // The context is disposed when the method returns, and the trip is read untracked because
        // nothing here is saved.
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).AsNoTracking().FirstOrDefaultAsync(ct);
        // NextLeg is only asked when a trip exists; a trip with no next leg yields no relief
        // seats.
        var leg = trip is null ? null : TripRules.NextLeg(trip);
        if (trip is null || leg is null) return [];

        // Without an aircraft type the relief need can't be worked out, so the list stays empty.
        var type = (await AircraftForAsync(db, trip, ct))?.Type;
        if (type is null) return [];
        // Only the needed count is used, and it is copied into every view so the caller sees how
        // many seats the leg calls for.
        var (needed, _) = await ReliefNeededAsync(db, trip, leg, type, ct);

        var now = Now;
        var held = await ReliefOfAsync(db, trip.Id, ct);
        // Seats whose crew record is gone are dropped, and so are seat numbers above the need:
        // with needed 1, seat 1 is listed and seat 2 is not. A negative need is clamped to 0,
        // which hides every seat. A pilot counts as aboard when ReliefPilotNotAboard gives no
        // reason for the leg's departure field at this moment.
        return held
            .Where(s => s.Item2 is not null && s.Item1.Seat <= Math.Max(needed, 0))
            .Select(s => new ReliefSeatView(s.Item1.Seat, s.Item2!.Name, s.Item2.LocationIcao,
                CrewRules.ReliefPilotNotAboard(s.Item2, s.Item1.Seat, leg.FromIcao, now, _crewTime) is null, needed))
            .ToList();
    }

    /// <summary>Pays and logs each seated relief pilot for the flown leg, then clears the trip's
    /// relief seats.</summary>
    private async Task ReliefFlewAsync(SaveDbContext db, Trip trip, FlightLog log, int pilots, CancellationToken ct)
    {
        // Loaded with tracking, so the pay and log changes made through this context go out with
        // the caller's save.
        foreach (var (_, crew) in await ReliefOfAsync(db, trip.Id, ct))
        {
            // A seat whose crew member no longer exists is skipped for pay but is still cleared
            // below.
            if (crew is null) continue;
            await PayStretchAsync(db, trip, log, crew, ct);
            PilotFlew(db, trip, log, crew);
            // BesidePlayer is skipped on round-trip flights; the pilots count is passed through
            // unchanged.
            if (log.Purpose != FlightPurpose.Company) BesidePlayer(db, trip, log, crew, pilots);
        }
        // Every relief row for the trip is removed after the loop, paid or not, so the next leg
        // starts with no relief seats; the removal only takes effect when the caller saves.
        db.TripReliefPilots.RemoveRange(await db.TripReliefPilots.Where(r => r.TripId == trip.Id).ToListAsync(ct));
    }

    // --- riders on the charter's own aircraft ---

    /// <summary>The crew holding a booked rider ticket on one of the trip's open legs.</summary>
    internal static Task<HashSet<Guid>> RidersOfAsync(SaveDbContext db, Trip trip, CancellationToken ct)
        => RidingAsync(db, trip, ct);

    private static async Task<HashSet<Guid>> RidingAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Only legs with status up to Flown count; when there are none, no query is made and the
        // set is empty.
        var legs = trip.Legs.Where(l => l.Status <= LegStatus.Flown).Select(l => l.Id).ToList();
        if (legs.Count == 0) return [];
        // A crew member ticketed on several legs appears once in the set.
        return (await db.TravelTickets.AsNoTracking()
            .Where(t => t.TripLegId != null && legs.Contains(t.TripLegId.Value)
                     && t.Kind == TicketKind.Airline && t.Status == TicketStatus.Booked
                     && t.CrewMemberId != null)
            .Select(t => t.CrewMemberId!.Value).ToListAsync(ct)).ToHashSet();
    }

    /// <summary>The crew free to ride along: hired, off any course, on no crew's trip and not a relief
    /// pilot of this one, and not its first officer. Tracked, so the caller's changes to them are saved.</summary>
    private async Task<List<CrewMember>> FreeRidersAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        var busy = await OnCrewTripsAsync(db, ct);
        busy.UnionWith(await ReliefIdsAsync(db, trip.Id, ct));
        var now = Now;
        return (await db.Crew.Where(c => c.Status == CrewStatus.Hired).ToListAsync(ct))
            .Where(c => !CrewRules.InTraining(c, now) && !busy.Contains(c.Id) && c.Id != trip.CopilotId).ToList();
    }

    /// <summary>Riders whose named jet is too small for the party, the player's or someone's
    /// else's. Read-back for a charter whose riders won't all fit.</summary>
    private async Task<IReadOnlyList<string>> RidersDontFitAsync(Trip trip, TripLeg leg, Aircraft? jet,
        int riders, CancellationToken ct)
    {
        // With no riders there is nothing to fit.
        if (riders <= 0) return [];

        var plane = jet;
        // The message counts the riders plus one aboard.
        if (plane?.Type is null)
            return [$"riders: no aircraft of yours could carry {riders + 1} aboard"];

        // The cabin's seats as fitted. Example: 4 seats and 4 riders, so 5 aboard exceeds 4 and
        // the aircraft's registration is named in the warning.
        var room = CabinRules.Seats(plane, _cabinRules) ?? 0;
        if (riders + 1 > room)
            return [$"riders: {plane.Registration} carries {room}, not {riders + 1} aboard"];
        return [];
    }

    /// <summary>
    /// Carries the booked riders of a completed leg to its arrival field and settles their
    /// tickets, logging the ride as travel duty on the trip. Riders who crewed the jet, or who
    /// weren't at the departure field at block-out, have their tickets cancelled.
    /// </summary>
    private async Task RidersFlewAsync(SaveDbContext db, Trip trip, TripLeg leg, FlightLog log,
        CancellationToken ct)
    {
        // Only a completed flight with both block times moves riders; in any other case their
        // tickets stay booked.
        if (log.Outcome != FlightOutcome.Valid || log.BlockOutUtc is not { } off
            || log.BlockInUtc is not { } on) return;
        var tickets = await db.TravelTickets
            .Where(t => t.TripLegId == leg.Id && t.Kind == TicketKind.Airline
                     && t.Status == TicketStatus.Booked).ToListAsync(ct);
        if (tickets.Count == 0) return;

        // The logged arrival field wins; the planned destination is used only when none was
        // logged.
        var arrival = log.ArrivalIcao ?? leg.ToIcao;
        foreach (var t in tickets)
        {
            // Crew flying the jet aren't riders.
            CrewMember? m = t.CrewMemberId is { } id
                ? await db.Crew.SingleOrDefaultAsync(x => x.Id == id, ct) : null;
            // Both the log's copilot and the trip's copilot count; their ticket is cancelled and
            // their location is left as it is.
            if (m is not null && (m.Id == log.CopilotId || m.Id == trip.CopilotId))
            {
                t.Status = TicketStatus.Cancelled;
                continue;
            }
            // A null ArrivesUtc passes, because the lifted comparison with block-out is false; a
            // rider still arriving after block-out, or in training then, does not board.
            bool aboard = m is not null && m.Status == CrewStatus.Candidate
                && m.LocationIcao == leg.FromIcao && !(m.ArrivesUtc > off)
                && !CrewRules.InTraining(m, off);
            // A ticket with no crew id is cancelled and logged the same way.
            if (m is null || !aboard)
            {
                t.Status = TicketStatus.Cancelled;
                _log.LogInformation("Rider {Name} wasn't at {From} at block-out: left behind",
                    t.PassengerName, leg.FromIcao);
                continue;
            }

            // The rider is placed at the arrival field at once, and the ticket records the actual
            // block times.
            m!.LocationIcao = arrival;
            m.ArrivesUtc = null;
            t.ToIcao = arrival;
            t.SetsOffUtc = off;
            t.ArrivesUtc = on;
            t.Status = TicketStatus.Flown;
            // The ride is logged as travel duty for the trip.
            db.CrewDuties.Add(new CrewDutyPeriod
            {
                CompanyId = t.CompanyId, CrewMemberId = m!.Id,
                StartUtc = off, EndUtc = on, Kind = CrewDutyKind.Travel, TripId = trip.Id,
            });
            // Landing at home clears the nights-away start; elsewhere an existing start is kept,
            // so a second leg away still counts from the first block-out.
            if (arrival == m.HomeIcao) m.NightsAwayFromUtc = null;
            else m.NightsAwayFromUtc ??= off;
        }
    }

    /// <summary>
    /// Cancels the booked rider tickets on all of the trip's legs.
    /// </summary>
    private static async Task CancelRidersAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Covers every leg whatever its status; the Booked filter runs in memory after loading,
        // and settled or cancelled tickets are left alone until the caller saves.
        var legs = trip.Legs.Select(l => l.Id).ToList();
        if (legs.Count == 0) return;
        foreach (var t in (await db.TravelTickets
                               .Where(t => t.TripLegId != null && legs.Contains(t.TripLegId.Value)
                                        && t.Kind == TicketKind.Airline)
                               .ToListAsync(ct))
                           .Where(t => t.Status == TicketStatus.Booked))
            t.Status = TicketStatus.Cancelled;
    }

    /// <summary>Warnings for the leg's ticketed riders who aren't at its departure field yet.</summary>
    private async Task<IReadOnlyList<string>> RidersAwayAsync(SaveDbContext db, TripLeg leg, CancellationToken ct)
    {
        var ids = await db.TravelTickets
            .Where(t => t.TripLegId == leg.Id && t.Kind == TicketKind.Airline
                     && t.Status == TicketStatus.Booked && t.CrewMemberId != null)
            .Select(t => t.CrewMemberId!.Value).ToListAsync(ct);
        if (ids.Count == 0) return [];

        // A rider is away when at another field or arriving after now; a null ArrivesUtc counts as
        // arrived.
        return (await db.Crew.AsNoTracking()
                .Where(c => ids.Contains(c.Id) && (c.LocationIcao != leg.FromIcao || c.ArrivesUtc > Now))
                .Select(c => c.Name).ToListAsync(ct))
            .Select(n => n + " isn't at " + leg.FromIcao + " yet: they ride only if they're there when you leave.")
            .ToList();
    }

    /// <summary>The tail's cabin with the jet's open squawks applied, when squawks are enabled.</summary>
    private async Task<TailCabin> WithSquawksAsync(SaveDbContext db, Aircraft jet, TailCabin tail, CancellationToken ct)
    {
        // Open squawks are those with no FixedUtc; with squawks off or unset, the tail comes back
        // unchanged.
        if (_maintenance?.Squawks is not { Enabled: true }) return tail;
        var open = await db.Squawks.AsNoTracking()
            .Where(s => s.AircraftId == jet.Id && s.FixedUtc == null).ToListAsync(ct);
        return SquawkRules.Apply(tail, open);
    }

    /// <summary>The configured reputation options, or the defaults when none are set.</summary>
    internal ReputationOptions ReputationOptions => _reputation ?? new ReputationOptions();

    /// <summary>
    /// Runs the shared accept path with the agreed time deal attached; book is passed through
    /// unchanged.
    /// </summary>
    internal Task<AcceptResult> AcceptAgreedAsync(Guid jobId, TimeDeal deal, bool book, CancellationToken ct)
        => AcceptCoreAsync(jobId, null, ct, book, agreed: deal);

    /// <summary>The charter-log line for an agreed-time credit, with its figure; empty when
    /// booked on plan.</summary>
    internal static string AgreedTimeNote(Trip trip)
    {
        // A zero or negative credit gives an empty note, so callers can always append the result;
        // a positive one adds a comma-led phrase with the amount in USD text.
        if (trip.TimeCreditAmount <= 0) return "";
        return ", " + Core.Economy.Usd.Text(trip.TimeCreditAmount) + " off for an agreed time";
    }

    /// <summary>What keeps the company from taking this charter with this jet.</summary>
    internal async Task<List<string>> UndercutBlockersAsync(SaveDbContext db, Trip trip, Aircraft jet,
        Company company, CancellationToken ct)
    {
        var blockers = new List<string>();
        // With no type, this is the only blocker, because the later checks need the type.
        if (jet.Type is null) return ["That aircraft isn't in the fleet."];

        // A dormant relation between this client and company blocks the charter.
        if (trip.ClientId is { } clientId
            && await db.ClientRelations.AsNoTracking()
                .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct))
            blockers.Add(trip.ClientName + " won't fly with you again.");

        // The tail is null when the cabin report is off; otherwise open squawks are applied over
        // the fitted cabin.
        var tail = _cabinRules is not { Enabled: true } ? null
            : await WithSquawksAsync(db, jet, CabinRules.Tail(jet, await CabinFitted.FittedToAsync(db, jet, ct), _cabinRules), ct);
        var check = _managementRules is null ? null : await ManagementService.CharterCheckAsync(db, jet, trip, ct);
        blockers.AddRange(CharterEligibility.Evaluate(trip, jet.Type, _charter, _money.UpgradeBonus.MaxPercent,
            tail, _cabinRules, check, _managementRules).Blockers);

        // The fuel-stop check runs only when that service is present and reports a reason.
        if (_boardTime is not null && await _boardTime.NoFuelStopsAsync(trip, jet.Type, ct) is { } noStops)
            blockers.Add(noStops);

        // Sandbox companies skip the reputation check. Example: a requirement of 60 against a
        // standing of 55 with the client group adds a blocker quoting both as whole numbers.
        if (!company.IsSandbox && _reputation is not null)
        {
            var required = ReputationRules.Required(trip, _reputation);
            if (required > company.Reputation(trip.ClientGroup))
                blockers.Add($"This client needs a reputation of {required:0} with {ReputationRules.GroupName(trip.ClientGroup)} clients; yours is {company.Reputation(trip.ClientGroup):0}.");
        }

        if (FleetService.RentedOutProblem(jet) is { } rentedOut)
            blockers.Add(rentedOut);
        // An empty list means nothing blocks the charter.
        return blockers;
    }

    /// <summary>Books a won charter at the winning price (rounded, never above the asking
    /// price), noting whom it was won from.</summary>
    internal async Task<IReadOnlyList<string>> BookWonAsync(SaveDbContext db, Trip trip, Aircraft jet,
        Company company, decimal price, string wonFrom, CancellationToken ct)
    {
        // Example: a price of 12,345.50 rounds away from zero to 12,346; against an asking price
        // of 12,000, the agreed price is 12,000.
        var agreed = Math.Min(Math.Round(price, 0, MidpointRounding.AwayFromZero), trip.Price);
        // The callback prices the trip at the agreed figure and records whom it was won from;
        // MakeCompanysAsync's result is returned unchanged.
        return await MakeCompanysAsync(db, trip, jet, company, t =>
        {
            CharterPricing.PriceAt(t, agreed);
            t.WonFromName = wonFrom;
        }, ct);
    }
}
