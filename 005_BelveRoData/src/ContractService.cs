/*
 * Runs one turn of the charter-contract book, plus the signing of contracts accepted on the
 * exchange. OfferOnAsync signs a buyer's contracts that have offered legs and marks their client
 * requests awarded. AdvanceAsync loads open contracts with their legs and trips and closes those
 * whose legs have all settled. For each contract the core holds, it settles booked legs from their
 * trips, misses or cancels overdue ones, draws further team legs, and opens trips for legs now in
 * their booking window. It then pays due fee steps out of the primary account's escrow.
 * AdvanceAsync makes all its changes on one tracked context and saves once at the end, recording
 * events as it goes.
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
    /// Signs each open contract of the given buyer that has an offered leg not yet departed, and
    /// returns how many signings were made. The changes stay on the caller's context.
    /// </summary>
    internal Task<int> OfferOnAsync(SaveDbContext db, Guid operatorId, string operatorName,
        Guid buyerId, DateTime now, CancellationToken ct)
        => RunLockedAsync(async () =>
        {
            // Loads every offered leg across all contracts; the buyer filter is applied per leg
            // below.
            var occurrences = await db.Set<ContractOccurrence>()
                .Where(o => o.Status == OccurrenceStatus.OfferedOn)
                .ToListAsync(ct);
            var signed = 0;
            foreach (var o in occurrences)
            {
                if (o.Status != OccurrenceStatus.OfferedOn)
                {
                    continue;
                }
                var contract = await db.Contracts.SingleAsync(c => c.Id == o.ContractId, ct);
                // A leg whose departure time equals now already counts as too late.
                if (contract.BuyerId != buyerId
                    || contract.Status != ContractStatus.Offered
                    || now >= o.DepartsUtc)
                {
                    continue;
                }
                // The charter company supplies the employer id and name used for the signing and
                // for the facts below; SingleAsync throws if the company is not found exactly
                // once.
                var charter = await db.CharterCompanies.SingleAsync(c => c.Id == contract.CompanyId, ct);
                await board.SignAsync(db, contract, charter.EmployerId, charter.EmployerName,
                    now, "Accepted on the exchange", ct);

                // Their project is done: the work is awarded.
                var request = await db.ClientRequests.SingleOrDefaultAsync(
                    r => r.Id == contract.RequestId, ct);
                // Only a still-open request is awarded. A request that is missing or already
                // decided leaves the signing in place but records no award.
                if (request is { Status: ClientRequestStatus.Open })
                {
                    request.Status = ClientRequestStatus.Awarded;
                    request.BidCount = 1;
                    request.AwardedContractId = contract.Id;
                    // The request's mission row is deleted at award time; SingleAsync throws if it
                    // is not there.
                    db.Missions.Remove(await db.Missions
                        .SingleAsync(m => m.Id == request.MissionId, ct));
                    events.Append(new ClientRequestAwardedFact(
                        request.Id, request.MissionId, "(You)", charter.Ownership, operatorName,
                        "Accepted on the exchange", now));
                }

                signed++;
                // The summary reads, for example, "12-leg upgauge (6 weeks)" for a contract with
                // TotalLegs 12 and WeeksDuration 6.
                events.Append(new ContractSignedFact(
                    contract.Id, contract.ContractKey, charter.EmployerId, charter.EmployerName,
                    contract.ClientId, contract.OriginIcao, contract.MinClass,
                    $"{contract.TotalLegs}-leg upgauge ({contract.WeeksDuration} weeks)",
                    $"Upgauge contract #{contract.ContractKey} was struck through the contractor exchange "
                    + $"by {charter.Ownership} {charter.EmployerName}: {contract.TotalLegs} legs over "
                    + $"{contract.WeeksDuration} weeks.",
                    now, operatorId, operatorName));
            }
            return signed;
        }, ct);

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
    /// Returns one human-readable line for each thing that happened during the pass.
    /// </summary>
    public Task<IReadOnlyList<string>> AdvanceAsync(CancellationToken ct = default)
        => RunLockedAsync(async () =>
        {
            var msgs = new List<string>();
            // One timestamp serves the whole pass, so every leg and contract settled here carries
            // the same time.
            var now = clock.GetUtcNow().UtcDateTime;
            await using var db = await dbFactory.CreateDbContextAsync(ct);

            // Contracts whose seat-holdings from lost floors are gone too.
            await CabinService.DismantleCollapsedFloorsAsync(
                db, dbFactory, cabin, events, news, wire, ct);

            var open = await Track(
                db.Set<Contract>().Where(c => c.Status == ContractStatus.Offered))
                .ToListAsync(ct);
            if (open.Count == 0)
            {
                // With no open contracts, no world or no primary account, the pass returns without
                // reaching the save at the end.
                return (IReadOnlyList<string>)msgs;
            }
            var world = await LoadWorldAsync(db, ct);
            if (world is null)
            {
                return msgs;
            }
            var account = await db.Accounts.SingleOrDefaultAsync(a => a.IsPrimary, ct);
            if (account is null)
            {
                return msgs;
            }

            var ids = open.Select(c => c.Id).ToList();
            // Legs are grouped by contract. A contract with no legs has no entry, and
            // GetValueOrDefault then hands back a fresh empty list.
            var legs = (await Track(
                    db.Set<ContractOccurrence>()
                        .Where(o => ids.Contains(o.ContractId)))
                .ToListAsync(ct)).GroupBy(l => l.ContractId)
                    .ToDictionary(g => g.Key, g => g.ToList());
            // All trips behind booked legs are loaded in one query. A leg whose trip is not in
            // byTrip is later treated as having lost its booking.
            var tripIds = legs.Values.SelectMany(l => l)
                .Where(l => l.TripId is not null).Select(l => l.TripId!.Value).Distinct().ToList();
            var tripList = await Track(db.Trips.Where(t => tripIds.Contains(t.Id)))
                .ToListAsync(ct);
            var byTrip = tripList.ToDictionary(t => t.Id);

            // A contract whose last leg settled is over.
            foreach (var c in open.Where(c =>
                         legs.GetValueOrDefault(c.Id, []).All(l => l.Status.IsSettled())))
            {
                c.Status = ContractStatus.Completed;
                c.EndedUtc = now;
                c.EndNote = $"All {c.TotalLegs} legs settled.";
                events.Append(new ContractEndedFact(
                    c.Id, c.ContractKey, c.EmployerId, c.EmployerName, c.ClientId, c.OriginIcao,
                    c.MinClass, $"{Who(c)} completed its season.", now));
                msgs.Add($"Contract {c.ContractKey}: done");
            }

            foreach (var c in open)
            {
                var principal = await board.EmployerOfAsync(db, c.CompanyId, ct);
                // A null principal does not match the pattern, so such contracts are still
                // processed.
                if (principal is { Core: false })
                {
                    continue; // their own charter line, out of the core's custody
                }
                // Settling runs first, so booked legs that already have a trip result leave Booked
                // before the release check further down.
                await ResultsAsync(db, c, legs.GetValueOrDefault(c.Id, []), byTrip, now, ct);

                // A leg past its end, still unbooked, is too late: = miss.
                foreach (var leg in legs.GetValueOrDefault(c.Id, [])
                             .Where(l => l.Status == OccurrenceStatus.Scheduled
                                         && l.DepartsUtc.AddMinutes(
                                             ContractSchedule.ServiceMinutes(charter.Class)) < now))
                {
                    Miss(c, leg, now, "Never booked in time.");
                    msgs.Add($"Contract {c.ContractKey}: missed {leg.FromIcao}-{leg.ToIcao}");
                }

                // Further legs pin once their destination is known (CONTRACTS §3).
                if (charter.AutoBook)
                {
                    // This contract's entry becomes the list MoreGamesAsync returns, and the later
                    // booking steps read that list.
                    legs[c.Id] = (await MoreGamesAsync(db, c, legs.GetValueOrDefault(c.Id, []),
                        world, now, ct)).ToList();
                }

                await BookDueAsync(db, c, legs.GetValueOrDefault(c.Id, []), now, ct);
                foreach (var leg in legs.GetValueOrDefault(c.Id, [])
                             .Where(l => l.Status == OccurrenceStatus.Booked))
                {
                    // Only a held trip can be released. A leg with no trip looks up Guid.Empty,
                    // which finds nothing here.
                    if (byTrip.GetValueOrDefault(leg.TripId ?? Guid.Empty)
                            is { Status: TripStatus.Accepted } t
                        && await ClientBookedThenAsync(db, c.ClientId, t, ct))
                    {
                        // The trip is released and settled, the leg is cancelled uncharged, and
                        // the whole contract drops to InTrouble.
                        ContractRules.Release(t, "The client booked the seats themselves.");
                        t.SettledUtc = now;
                        leg.Status = OccurrenceStatus.Cancelled;
                        leg.Note = "It is the client's own booking now; not flown, not charged.";
                        leg.SettledUtc = now;
                        c.Status = ContractStatus.InTrouble;
                        events.Append(new ContractBrokenFact(
                            c.Id, c.ContractKey, c.EmployerId, c.EmployerName, c.ClientId,
                            c.OriginIcao, c.MinClass, $"{leg.FromIcao}-{leg.ToIcao}",
                            $"{Who(c)} booked {leg.FromIcao}-{leg.ToIcao} itself; contractor released.",
                            now));
                    }
                }
                // A leg is due from BookingAdvanceMinutes before departure until the end of its
                // departure window. With 120 minutes and a 2-hour window, a 14:00 leg is due from
                // 12:00 up to but not including 16:00.
                var due = legs.GetValueOrDefault(c.Id, [])
                    .Where(l => l.Status == OccurrenceStatus.Scheduled
                                && now >= l.DepartsUtc.AddMinutes(-options.BookingAdvanceMinutes)
                                && now < l.DepartsUtc.AddMinutes(charter.DepartureWindowHours * 60))
                    .ToList();
                foreach (var leg in due)
                {
                    // A null trip means the leg cannot be opened, so it is missed instead of
                    // booked.
                    var t = await Clients.OpenTripAsync(
                        db, c.ClientId, leg.FromIcao, leg.ToIcao, leg.DepartsUtc, charter.BlockSpeedKts,
                        charter.DepartureWindowHours, null, now);
                    if (t is null)
                    {
                        Miss(c, leg, now, $"The aircraft was taken before {leg.FromIcao}.");
                        msgs.Add($"Contract {c.ContractKey}: missed {leg.FromIcao}-{leg.ToIcao} "
                                 + "(the seats were sold first)");
                        continue;
                    }
                    if (!ContractRules.IsBooking(t))
                    {
                        ContractRules.MakeBooking(t.Id);
                    }
                    await trips.AcceptAsync(db, t.Id,
                        $"{Who(c)} under contract. Cabin held against need; "
                        + $"{options.ReleaseHoursBeforeDeparture}h release clause.", ct);
                    // Linking the trip lets ResultsAsync find it and settle the leg on a later
                    // pass.
                    leg.TripId = t.Id;
                    leg.Status = OccurrenceStatus.Booked;
                    events.Append(new ContractLegBookedFact(
                        c.Id, c.ContractKey, c.EmployerId, c.EmployerName, c.ClientId,
                        c.OriginIcao, c.MinClass, $"{leg.FromIcao}-{leg.ToIcao}",
                        $"{Who(c)}'s {leg.FromIcao}-{leg.ToIcao} booked for {leg.DepartsUtc:g}.", now));
                    msgs.Add($"Contract {c.ContractKey}: booked {leg.FromIcao}-{leg.ToIcao} @ {leg.DepartsUtc:g}");
                }
            }

            // The open books. The contract is already paid, the contractor is
            // the client of record from the signing, and the legal fees come
            // out of the escrow account (CONTRACTS.md "The payments").
            var contractIds = open.Select(c => c.Id).ToList();
            // Only reserved or impounded payments take part; if a contract has several, the first
            // one is used.
            var payments = await Track(db.Set<ContractPayment>()
                    .Where(p => contractIds.Contains(p.ContractId)
                                && (p.Status == ContractPaymentStatus.Reserved
                                    || p.Status == ContractPaymentStatus.Impounded)))
                .ToListAsync(ct);
            var paymentByContract = payments.GroupBy(p => p.ContractId)
                .ToDictionary(g => g.Key, g => g.First());
            // The escrow balance is read once, and each MoveAsync below returns the new balance
            // that the next draw is capped by.
            var escrow = await CharterFinanceService.EscrowOnAsync(
                db, account.Id, events, website: HtmlText.Website(wire, "accounts"), ct);

            foreach (var c in open)
            {
                var principal = await board.EmployerOfAsync(db, c.CompanyId, ct);
                if (principal is { Core: false })
                {
                    continue; // their own charter line, out of the core's custody
                }

                // Fourth-party contracts bill through a band org, not a wallet
                // here, and keep no V2 bookkeeping in this save (DATA-MODEL).
                if (principal?.BandOrgId is { } bandOrg)
                {
                    var band = await db.Set<CompanyOrganization>()
                        .SingleOrDefaultAsync(o => o.Id == bandOrg, ct);
                    await FourthParty.BillBandAsync(
                        db, c, band, economy, options, events, now, ct);
                    continue;
                }

                if (!paymentByContract.TryGetValue(c.Id, out var payment))
                {
                    continue; // nothing underwritten: a pre-money save
                }
                var paid = c.ActualLegs;

                // In trouble while anything is open; back active otherwise.
                c.Status = c.OpenMissedLegs > 0 ? ContractStatus.InTrouble : ContractStatus.Active;

                // The whole petty-cash level: what the contract still needs to
                // replenish the float, plus a little for the remote ceremonies
                // the spreadsheet leaves to the contractor. A refund owed (a
                // repriced Company contract) nets against the same struck
                // target: if the recovery has meanwhile shrunk below the float,
                // the excess comes back out of it.
                var target = 0m;
                // Each pending payment adds to the target and each refund subtracts from it; all
                // are marked paid at once. For example, pending 500 and a refund of 200 give a
                // target of 300.
                foreach (var pending in await Track(db.PendingContractPayments
                        .Where(p => p.ContractId == c.Id && p.Status == PendingPaymentStatus.Pending))
                    .ToListAsync(ct))
                {
                    target += pending.IsRefund ? -pending.Amount : pending.Amount;
                    pending.Status = PendingPaymentStatus.Paid;
                    pending.PaidUtc = now;
                    events.Append(new ContractPendingPaidFact(
                        c.Id, c.ContractKey, c.EmployerId, c.EmployerName, c.ClientId,
                        c.OriginIcao, c.MinClass, pending.Amount,
                        pending.IsRefund
                            ? $"A contractor's payment of {pending.Amount:C0} recovered while "
                              + $"{Who(c)} ate a bad leg; {pending.Amount:C0} refunded to the contractor."
                            : $"A contractor's payment of {pending.Amount:C0} returned to the "
                              + $"contract account while {Who(c)} ate a bad leg.",
                        now, ContractPaymentReasons.PendingPaid));
                }

                // The float draws from escrow down to the target, never past
                // zero; whatever is owed above the float follows when cash
                // comes (CONTRACTS.md "Contract cash flow").
                var draw = BelveRo.Core.Money.Round(
                    Math.Min(target - payment.CashOnHand, escrow));
                // Steps go in their configured order. A step is skipped if it already has a paid
                // amount or is not yet due, that is, before SignedUtc plus DueAfter.
                foreach (var step in options.Steps)
                {
                    if (draw <= 0m)
                    {
                        break;
                    }
                    if (payment.PaidAmount(step.Name) != 0m || now < c.SignedUtc.Add(step.DueAfter))
                    {
                        continue;
                    }
                    var amount = payment.Amount(step.Name);
                    // When the draw is short the step is part-paid. An amount of 400 against a
                    // draw of 150 pays 150, and the message adds "(escrow running low)".
                    var share = Math.Min(amount, draw);
                    escrow = await CharterFinanceService.MoveAsync(
                        db, dbFactory, account.Id, amount, share, true,
                        ContractPaymentReasons.EscrowOut, c, step.Name, events, ct);
                    payment.SetPaid(step.Name, share);
                    // AmountDue is reduced using the step's full amount, while AmountPaid grows
                    // only by the share actually moved.
                    c.AmountDue = ContractPayment.Remaining(c.AmountDue, amount);
                    c.AmountPaid += share;
                    draw -= share;
                    msgs.Add($"Contract {c.ContractKey}: {step.Name} fee {share:C0}"
                             + (share == amount ? "" : $" of {amount:C0} (escrow running low)"));
                    events.Append(new ContractPaymentFact(
                        c.Id, c.ContractKey, c.EmployerId, c.EmployerName, c.ClientId,
                        c.OriginIcao, c.MinClass, share, share,
                        $"{step.Name} fee of {share:C0} paid from contract escrow to "
                        + $"{principal?.Ownership ?? "the contractor"} "
                        + $"{principal?.Name ?? "not on file"}; "
                        + $"{Who(c)} now owes {c.AmountDue:C0}.",
                        now, source: ContractPaymentReasons.EscrowOut));
                }
            }

            // This single save persists everything the pass changed: statuses, new legs, trips and
            // payments.
            await board.SaveAsync(db, ct);
            return msgs;
        }, ct);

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
            if (trip.Status is TripStatus.Accepted or TripStatus.Accepted)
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
                        && (t.Status == TripStatus.Completed || t.Status == TripStatus.Accepted
                            || t.Status == TripStatus.Completed || t.Status == TripStatus.Accepted)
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
