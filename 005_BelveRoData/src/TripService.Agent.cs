/*
 * Handles relief pilots and riders on the active charter, plus the checks and booking for taking a
 * charter. The public reads each open their own context, pick the active trip through ActiveQuery,
 * and return an empty list when there is no trip, leg or aircraft. The private helpers take the
 * caller's SaveDbContext and only change tracked entities, so the caller saves; SetRidersAsync is
 * the one method here that saves its own work. After a leg is flown, ReliefFlewAsync pays the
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
        foreach (var (_, crew) in await ReliefOfAsync(db, trip.Id, ct, track: true))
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

    /// <summary>The charter's rider roster in turn order: who rides on which leg.</summary>
    public async Task<IReadOnlyList<LegRiders>> RidersAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        if (trip is null) return [];

        // Rider ids come from booked tickets, but a leg lists a rider only while that crew
        // member's AirborneLegId points at it, so a ticketed rider not placed on any leg shows on
        // none.
        var riding = await RidersOfAsync(db, trip, ct);
        var crew = await db.Crew.AsNoTracking().ToDictionaryAsync(m => m.Id, ct);
        // Legs are listed in departure order with names sorted within each; ids with no crew
        // record are skipped.
        return trip.Legs.OrderBy(l => l.BlockOutUtc).Select(leg => new LegRiders(leg,
            riding.Where(id => crew.TryGetValue(id, out var m) && m.AirborneLegId == leg.Id)
                  .Select(id => crew[id].Name).Order().ToList())).ToList();
    }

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
                     && t.Kind == TravelTicketKind.RiderOnTrip && t.Status == TicketStatus.Booked
                     && t.CrewMemberId != null)
            .Select(t => t.CrewMemberId!.Value).ToListAsync(ct)).ToHashSet();
    }

    /// <summary>Rider travel that didn't transport riders: one leg in total, left flying
    /// (stranded riders are brought in by hand), or a flight to a charter base from the next move.</summary>
    private async Task<List<CrewMember>> FreeRidersAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // A crew member counts when airborne on some leg and at least one listed case holds: left
        // the aircraft, no airborne trip, on a leg other than this trip's last, or headed to a
        // base field. The results are tracked, so leg changes made to them are saved by the
        // caller.
        var bases = await FleetService.BaseIcaosAsync(db, ct);
        return await db.Crew.Where(m => m.AirborneLegId != null
                 && (m.AirborneLefAircraft || m.AirborneTripId == null
                     || m.AirborneLegId != trip.Legs.Last().Id
                     || bases.Contains(m.AirborneTo!))).ToListAsync(ct);
    }

    /// <summary>
    /// Sets who rides on one leg of the player's charter, by legs alone (no payment: the tickets
    /// already record who paid, or who flies on the house). Booked riders only, standing at the
    /// leg's field, capped by the jet fitted for the trip; a read-back names names. Available to
    /// the owner's own flights and to the charter agent (crewing): the roster is the charter's
    /// either way. Returns the board after the change; empty means the change didn't take.
    /// </summary>
    public async Task<IReadOnlyList<string>> SetRidersAsync(Guid legId, IReadOnlyList<Guid> crewIds,
        CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        var leg = trip is null ? null : LegFor(trip, legId);
        // An unknown leg, no active trip, or a leg past Flown returns the empty board without
        // saving.
        if (trip is null || leg is null || leg.Status > LegStatus.Flown) return [];

        // When the trip has no aircraft, the fleet aircraft with the earliest purchase date stands
        // in; with no fleet at all, jet stays null.
        var jet = await AircraftForAsync(db, trip, ct) ?? await EffectiveFleet(db, ct)
            .OrderBy(a => a.PurchaseDate).FirstOrDefaultAsync(ct);
        var now = Now;

        // Free seats for travellers are always fitted ones (a cabin turned to cargo carries no
        // riders); with the cabin report off, the empty tail has them all, as before.
        var tail = jet is null ? null : await TailFor(db, jet, ct);
        var plans = new PassengerPlanning(appearanceOptions, _crewTime, _cabinRules, _charter).Plans.Value;
        int free;
        // With the cabin report on, free seats are the tail's passenger capacity, or 0 when there
        // is no tail.
        if (_cabinRules is { Enabled: true })
            free = tail?.PaxCapacity ?? 0;
        else
        {
            // No cabin report: an aboard minder sits in a seat, so those seats are taken.
            int? minders = jet is null ? null
                : await db.Crew.AsNoTracking().CountAsync(m => (m.Duty == CrewDuty.AircraftMinder
                    || m.Duty == CrewDuty.RoleplayPassenger) && m.AirborneLegId == leg.Id
                    && (m.AirborneTripId == null || m.AirborneTripId == trip.Id)
                    && (m.AirborneFlight == null || (m.AirborneFlight.Purpose != FlightPurpose.Company && m.AirborneFlight.Purpose != FlightPurpose.Company)), ct);
            // Minders on positioning flights are not counted. Example: capacity 8, 2 occupants and
            // 1 minder on this leg leave 5 free; no jet leaves 0.
            free = jet is null ? 0 : jet.PaxCapacity - jet.Occupants - (minders ?? 0);
        }

        // A plan that can't be flown on this aircraft leaves the board closed.
        var option = LiveLegOptions.NotStoppedOptions(trip, (await ScrubbedIds(db, trip.CompanyId)).ToHashSet(),
                jet?.Type, free, plans, now).FirstOrDefault(o => o.Leg.Id == leg.Id && o.Available);
        // Only an Available option for this very leg opens the board; its RiderRoom caps how many
        // requests are honoured.
        if (option is null) return [];

        // Tracked, so the acknowledgement and status changes below are saved.
        var booked = await db.TravelTickets.Where(t => t.TripLegId == leg.Id && t.CrewMemberId != null
            && t.Kind == TravelTicketKind.RiderOnTrip && t.Status == TicketStatus.Booked).ToListAsync(ct);
        // Served in order, up to the seats; whoever is asked for but isn't travelling right then
        // just doesn't board.
        var want = crewIds.Distinct().Take(option.RiderRoom).ToHashSet();
        // Untracked copies, used only to check where each requested crew member stands and whether
        // they can travel now.
        var wanted = (await db.Crew.Where(m => want.Contains(m.Id)).AsNoTracking().ToListAsync(ct))
            .ToDictionary(m => m.Id);
        var names = new List<string>();
        // Qualifying free riders are moved onto this leg and their names are added to the
        // read-back.
        foreach (var m in await FreeRidersAsync(db, trip, ct))
        {
            if (!wanted.TryGetValue(m.Id, out var mate)
                || mate.LocationIcao != leg.FromIcao || !mate.IsAcross(now)
                || crewIds.Take(option.RiderRoom).Contains(m.Id)) continue;
            m.AirborneLegId = leg.Id;
            names.Add(mate.Name);
        }
        // A booked ticket boards when RiderBoards returns a crew record for this departure field
        // and time; the ticket is marked acknowledged and its passenger name is reported.
        foreach (var g in booked.Where(t => want.Contains(t.CrewMemberId!.Value)))
        {
            if (RiderBoards(wanted.GetValueOrDefault(g.CrewMemberId!.Value), leg.FromIcao, now) is not { } ride)
                continue;
            ride.AirborneLegId = leg.Id;
            g.RideAcknowledged = true;
            names.Add(g.PassengerName);
        }
        // A rider earlier legs dropped off rejoins this one, where asked and where they stand.
        foreach (var g in booked.Where(t => t.RideAcknowledged
                                     && want.Contains(t.CrewMemberId!.Value)))
        {
            // Rejoining needs an acknowledged ticket and a requested member who is Available, not
            // airborne on any leg, at the departure field, and travelling now.
            if (wanted.GetValueOrDefault(g.CrewMemberId!.Value) is not { } mate
                || mate.Status != CrewStatus.Candidate
                || mate.AirborneLegId is not null || mate.LocationIcao != leg.FromIcao || !mate.IsAcross(now))
                continue;
            if (RiderBoards(mate, leg.FromIcao, now) is not { } ride) continue;
            ride.AirborneLegId = leg.Id;
            g.Status = TicketStatus.Booked;
            names.Add(g.PassengerName);
        }
        // Requested crew whose names made the read-back are passed to LeftBehind for this trip and
        // leg.
        foreach (var m in (await db.Crew.Where(m => crewIds.Contains(m.Id))
                               .AsNoTracking().ToListAsync(ct)).Where(m => names.Contains(m.Name)))
            LeftBehind(db, trip, leg, m);
        // One save commits the leg moves and ticket changes together.
        await db.SaveChangesAsync(ct);
        return names;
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

        // With the cabin report on, capacity comes from FittedCapacityAsync; otherwise it is the
        // jet's capacity, with capacity minus occupants as the free figure.
        PaxCapacityFitted occupancy = _cabinRules is { Enabled: true }
            ? await FittedCapacityAsync(ct)
            : new PaxCapacityFitted(plane.Type.MaxPax, plane.Type.MaxPax - plane.Occupants);
        // Example: SeatsFor gives 4 and there are 4 riders, so 5 aboard exceeds 4 and the
        // aircraft's registration is named in the warning.
        var room = occupancy.SeatsFor(trip.Legs.Count);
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
            .Where(t => t.TripLegId == leg.Id && t.Kind == TravelTicketKind.RiderOnTrip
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
                                        && t.Kind == TravelTicketKind.RiderOnTrip)
                               .ToListAsync(ct))
                           .Where(t => t.Status == TicketStatus.Booked))
            t.Status = TicketStatus.Cancelled;
    }

    /// <summary>Warnings for the leg's ticketed riders who aren't at its departure field yet.</summary>
    private async Task<IReadOnlyList<string>> RidersAwayAsync(SaveDbContext db, TripLeg leg, CancellationToken ct)
    {
        var ids = await db.TravelTickets
            .Where(t => t.TripLegId == leg.Id && t.Kind == TravelTicketKind.RiderOnTrip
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

    /// <summary>Squawks that matter in a report for this leg: the grounding drop with a No-Go,
    /// and one that most limits the jet below the technical floor otherwise.</summary>
    private async Task<IReadOnlyList<SquawkProblem>> SquawkProblemsAsync(Trip trip, TripLeg leg, Aircraft jet,
        IReadOnlyList<Squawk> squawks, OfpSummary ofp, CancellationToken ct)
    {
        // If the random source, dispatch options, squawk options or the graph's MinWait is
        // missing, no problems are reported.
        if (rng is null || dispatchOptions is not { Enabled: true }
            || squawkOptions is not { Enabled: true, Graph.MinWait: not null }) return [];
        // The span looks back from now by SimulateOptions.MaxDuration, the same window passed on
        // below.
        var span = TripSpan.Of(trip, await CompletedIdsAsync(ct), Now - SimulateOptions.MaxDuration);
        return SquawkProblems.Of(leg, jet.Type, span, EndemicFor(jet.Type, ct), squawkOptions.MeanHoursOf(jet.Type),
            rng, squawkOptions.Services, SimulateOptions.MaxDuration, squawks, dispatchOptions, route, ofp.Totals);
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
