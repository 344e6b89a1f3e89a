/*
 * Another version's contracts desk, moved out of ContractService.Lifecycle.cs: the list over bidding
 * seasons and airports kept in the save, accepting through a project planner and a jet controller,
 * and sealed bids, withdrawals and tails held on the contract itself.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Companies;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Market;
using BelveRo.Core.Reputation;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Builds the desk list in one query. Two left joins attach each contract's client and bidding
    /// season, either of which may be missing and then gives null. Drafts are kept only while they
    /// are offered to some company, and the newest filing comes first.
    /// </summary>
    public async Task<ContractsView> ListAsync(CancellationToken ct = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var contracts = await db.Contracts.AsNoTracking()
            .GroupJoin(db.Clients.AsNoTracking(), c => c.ClientId, cl => (Guid?)cl.Id, (c, cs) => new { c, cs })
            .SelectMany(x => x.cs.DefaultIfEmpty(), (x, cl) => new { x.c, cl })
            .GroupJoin(db.BiddingSeasons.AsNoTracking(), x => x.c.SeasonId, s => s.Id, (x, ss) => new { x, ss })
            .SelectMany(y => y.ss.DefaultIfEmpty(), (y, season) => new { y.x, season })
            .Where(z => z.x.c.Status != ContractStatus.Offered
                || z.x.c.OfferedToCompanyId != null)
            .OrderByDescending(z => z.x.c.FiledUtc)
            .ToListAsync(ct);
        // SingleAsync throws unless the save holds exactly one company. Its Id is passed to the
        // presenter along with airports keyed by ICAO code (ordinal, case-sensitive) and aircraft
        // keyed by Id.
        var companies = await db.Companies.AsNoTracking().SingleAsync(ct);
        var airports = await db.Airports.AsNoTracking().ToDictionaryAsync(a => a.Icao, AirportPresenter.Text, StringComparer.Ordinal);
        var jets = await db.Aircraft.AsNoTracking().ToDictionaryAsync(a => a.Id);
        return ContractPresenter.List(contracts, worldFiles.List(), companies.Id, airports, jets, options, Now);
    }

    /// <summary>
    /// Takes a customer's offer with the given aircraft. It refuses a shut offer or a dormant client
    /// and re-stamps the legs for the contract's kind. It then either opens a project in one step, or
    /// books every leg as a trip before marking the contract Agreed.
    /// </summary>
    public async Task<IReadOnlyList<string>> AcceptOfferAsync(Guid contractId, Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
        // Only a live offer held by this company can be taken: a second accept, or an agreed,
        // expired or other company's contract, throws before any leg is re-stamped or booked.
        if (contract.Status != ContractStatus.Offered || contract.OfferedToCompanyId != company.Id
            || contract.OfferExpiresUtc <= Now)
            throw new InvalidOperationException("There's no offer held for you on that contract.");
        // A dormant relation between the client and this company blocks acceptance; a contract
        // with no client skips the check.
        if (contract.ClientId is Guid clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct))
            throw new InvalidOperationException("That client won't fly with you again.");
        var legs = await db.ContractOccurrences.Where(o => o.ContractId == contractId).OrderBy(o => o.DepartsUtc).ToListAsync(ct);
        var world = await DrawWorldAsync(db, ct);
        var now = Now;

        // Each kind re-stamps differently before quoting: seasons and the remaining kinds through
        // their restamp helpers, projects through ContractProjectPlanner.
        if (contract.Kind == ContractKind.Season)
            await RestampSeasonAsync(db, contract, legs, world, now, ct);
        else if (contract.Kind == ContractKind.Project)
        {
            // Explicit dated legs (design/14) still re-stamp: the costed draw's airports can have moved; the
            // embedded order has nothing to re-draw. The customer's own legs: the customer isn't a charter
            // client, so the demand world may not know them.
            var embedded = ContractProjectView.Embedded(contract);
            await ContractProjectPlanner.StampAsync(contract, legs, embedded, world.Airports,
                    client => client is null
                        ? new ProjectProduct { System_ = new HarborSellOrder { Name = contract.Name } }
                        : ContractProjectView.Ofrecrew(client))!
                .ConfigureAwait(false);
        }
        else
        {
            await RestampAsync(db, contract, legs, world, now, ct);
            // Only one-time contracts get the crew premium and augmentation premium added here, on
            // top of the offer price left by the restamp.
            if (contract.Kind == ContractKind.Project)
                contract.OfferPrice = AwardVariation.ApplyCrewPremium(contract.OfferPrice, company, options)
                    + AwardVariation.AugmentationPremium(contract,
                        FleetService.ProvidersFor(await db.CrewProviders.AsNoTracking().ToListAsync(ct), contract.CrewProvider), options);
        }

        var quote = ContractQuote.To(Terms(), contract, legs, jet: null, charter: null, companyId: null);
        var directives = ContractFlightPolicy.Adjustments(contract, quote, options.DetailedCrewThreshold);
        // Pairs the chosen aircraft id with its cabin body and the contract's passenger count. The
        // clash check and the project opening use this result, not the bare id.
        var customerJet = ContractFlightPolicy.WithCustomerCabin(
            aircraftId, await CabinBodyAsync(db, aircraftId, ct), contract.PassengerCount);

        // When the quote carries Pieces, the contract is opened as one project job and the method
        // returns at once, skipping the clash check, the per-leg booking and the Agreed status
        // change below.
        if (quote.Pieces is { } pieceRows)
        {
            var pieces = ProjectCost.DocumentThis(pieceRows, quote.Cost);
            var prep = await OpenProjectAsync(db, contract, customerJet, pieces,
                WorkOrders.CommissioningHours(pieces), ct);
            await TripService.OpenHooksCheckedAsync(prep, jet => MaintenanceStatus.Of(jet, now), ct);
            await TripService.CommitCheckedAsync(db, prep, () => ((DbContext)db).SaveChangesAsync(ct), ct);
            return [];
        }

        // A clash throws with its reason before any leg is booked.
        var conflict = await ClashAsync(db, contract, legs, customerJet, now, ct);
        if (conflict is not null)
            throw new InvalidOperationException(conflict);

        var blockers = new List<string>();
        // Books and commits the legs one at a time, each flown by its own directive's aircraft and
        // flight terms. First throws if a leg has no directive. A throw part way through leaves
        // the earlier legs already committed.
        foreach (var leg in legs)
        {
            var leg_ = leg;
            var op = directives.First(d => d.Occurrence == leg_);
            var flight = await TripService.BookHooksCheckedAsync(db, leg.ToCharterTrip(contract), op.Aircraft,
                ContractFlightPolicy.FlightTerms(contract, op, options.DetailedCrewThreshold), g => g?.IsPlayer == true,
                jet => MaintenanceStatus.Of(jet, now), ct);
            // The occurrence takes its trip id before the commit, so both are saved together.
            leg.TripId = flight.Trip.Id;
            await TripService.CommitCheckedAsync(db, flight, () => ((DbContext)db).SaveChangesAsync(ct), ct);
        }

        // The offer fields are cleared, so the contract no longer reads as a pending offer once it
        // is agreed.
        contract.Status = ContractStatus.Active;
        contract.DecidedUtc = now;
        contract.OfferPrice = 0;
        contract.OfferExpiresUtc = null;
        contract.OfferedToCompanyId = null;
        events.Append(new ContractAccepted(now, contract.ContractKey, contract.Name, contract.CompanyId, contract.ClientName,
            contract.PricePerOccurrence, contract.Occurrences.Count, contract.FramingSeed.GetValueOrDefault(), contract.Id));
        // Only recurring kinds post a company news entry; one-time contracts don't.
        if (contract.Kind != ContractKind.Project)
            CompanyWorld.Push(db, "Charter", $"WON contract {contract.ClientName}", events, "charter", contract.PricePerOccurrence);
        await JetController.Cut(db, contract.AircraftId, aircraftId, contract.Name, now, null, ct);
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key} accepted by {Company}: {N} occurrences at {Price:N0}; tails {Tails}", contract.ContractKey, company.Name, legs.Count, contract.PricePerOccurrence, string.Join(",", directives.Select(d => d.Aircraft?.Registration ?? "any")));
        return blockers;
    }

    /// <summary>A sealed tender's bid (design/10); a <paramref name="pricePerFlight"/> ≤ 0 places none.</summary>
    public async Task<IReadOnlyList<string>> BidAsync(Guid contractId, Guid aircraftId, decimal pricePerFlight, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
        // The checks run in order: the contract exists, it isn't a project, and the client isn't
        // dormant. So even a zero or negative price still throws on a shut contract or a dormant
        // client.
        if (c.Kind == ContractKind.Project)
            throw new InvalidOperationException("A project is offered once to one company, never put to a sealed tender (design/10).");
        if (c.ClientId is Guid clientId && await db.ClientRelations.AsNoTracking()
            .AnyAsync(r => r.ClientId == clientId && r.CompanyId == company.Id && r.IsDormant, ct))
            throw new InvalidOperationException("That client won't fly with you again.");
        var now = Now;
        if (pricePerFlight <= 0)
        {
            await ((DbContext)db).SaveChangesAsync(ct);
            return [];
        }
        // A tender with no end set counts as open; once now passes its end, bids are refused.
        if (c.TenderEndsUtc is { } ends && now > ends)
            throw new InvalidOperationException("That tender is closed.");
        if (pricePerFlight > options.OneTimePriceCap)
            throw new InvalidOperationException($"Past {Usd.Text(options.OneTimePriceCap)} a contract fee unreviewed — talk to ops in person.");

        var jet = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct)
            ?? throw new InvalidOperationException("No such aircraft.");
        // The aircraft must belong to the company, must not be trashed, and must not still be in
        // delivery.
        if (jet.OwnerCompanyId != company.Id || jet.Trashed || jet.Status == AircraftStatus.Delivery)
            throw new InvalidOperationException($"{jet.Registration} isn't yours to bid with.");
        var rentStop = FleetService.RentedOutProblem(jet);
        if (rentStop is not null) throw new InvalidOperationException(rentStop);

        // initial is true only for the first bid on a contract with no tender yet. That bid carves
        // the season and opens the tender window; later bids only replace the held offer.
        bool initial = c.TenderEndsUtc is null;
        c.Status = ContractStatus.Offered;
        c.OfferedToCompanyId = company.Id;
        c.BidderName = company.Name;
        c.AircraftId = aircraftId;
        // The held offer is the bid plus the crew premium and augmentation premium, computed the
        // same way as for one-time contracts in AcceptOfferAsync.
        c.OfferPrice = AwardVariation.ApplyCrewPremium(pricePerFlight, company, options)
            + AwardVariation.AugmentationPremium(c,
                FleetService.ProvidersFor(await db.CrewProviders.AsNoTracking().ToListAsync(ct), c.CrewProvider), options);
        if (initial)
        {
            var terms = await SeasonTerms(db, c, ct);
            // Stamps the season at the contract's own per-occurrence price, labelled with the
            // bidder and tail. It then prepares trips for the legs, so blockers can be tested
            // before anything is committed.
            await StampSeasonAsync(db, c, c.PricePerOccurrence, jet.OperatingCostPerHourUsd,
                $"{company.Name} · {jet.Registration}", ct);
            // design/11 "The offer" — re-strung legs stamped the bid's terms before we know whether this one lands:
            // stamp, decide, then commit or roll back.
            var prep = await PrepareSeasonAsync(db, c, jet.Id, terms, ct);
            var blockers = await AircraftBlockers(db, c, prep.Legs, jet, ct);
            // With blockers, the prepared trips are undone and the season is re-stamped at a
            // fallback of ContractBaseFee times SeasonMinDays; for example, a fee of 500 and 7
            // days gives 3500 before premiums. TenderEndsUtc stays null, so the next bid is
            // initial again.
            if (blockers.Count > 0)
            {
                TripService.Undo(prep, () => ((DbContext)db).SaveChangesAsync(ct));
                pricePerFlight = options.ContractBaseFee * options.SeasonMinDays;
                c.OfferPrice = AwardVariation.ApplyCrewPremium(pricePerFlight, company, options)
                    + AwardVariation.AugmentationPremium(c,
                        FleetService.ProvidersFor(await db.CrewProviders.AsNoTracking().ToListAsync(ct), c.CrewProvider), options);
                await StampSeasonAsync(db, c, pricePerFlight, jet.OperatingCostPerHourUsd, "awaiting the board's response", ct);
            }
            else
            {
                // Without blockers, the trips are committed and the tender closes one TenderWindow
                // from now.
                await TripService.CommitCheckedAsync(db, prep, () => ((DbContext)db).SaveChangesAsync(ct), ct);
                c.TenderEndsUtc = now + Tenders.TenderWindow;
                await ((DbContext)db).SaveChangesAsync(ct);
                log.LogInformation("Bidding season {Key} carved ({Days}-day weeks at ${Price}) because {Company} answered the offer with {Tail} for {Bid}; tender {Ends}",
                    c.ContractKey, terms.Budget.WeekDays, pricePerFlight.ToString("N0"), company.Name, jet.Registration, pricePerFlight.ToString("N0"), Stamp(c.TenderEndsUtc.Value));
                // blockers is always empty on this path.
                return blockers;
            }
        }
        // Saves the held offer; this is reached by later bids and by a first bid whose season hit
        // blockers, which returns an empty list.
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Season {Key}: {Company} bids {Bid} on {Tail} ({N} seasons on the table)",
            c.ContractKey, company.Name, c.OfferPrice.ToString("N0"), jet.Registration, await EntityFrameworkQueryableExtensions.CountAsync(db.Contracts.AsNoTracking(), x => x.Status == ContractStatus.Offered && x.Kind == ContractKind.Season && x.TenderEndsUtc != null, ct));
        return [];
    }

    /// <summary>Take a sealed bid back; its tail and figure go.</summary>
    public async Task WithdrawBidAsync(Guid contractId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        // Contracts not held by this company, and cancelled ones, are ignored without error.
        // Otherwise the tail, figure and bidder are cleared, while Status and TenderEndsUtc stay
        // as they are.
        if (c is null || c.OfferedToCompanyId != company.Id)
            return;
        if (c.Status == ContractStatus.Ended)
            return;
        c.AircraftId = null;
        c.OfferPrice = 0;
        c.OfferedToCompanyId = null;
        c.BidderName = null;
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Company} withdrew its bid", c.ContractKey, company.Name);
    }

    /// <summary>Name (or re-name) the tail of a standing offer held pending the tender.</summary>
    public async Task<IReadOnlyList<string>> SetAircraftAsync(Guid contractId, Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var c = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
        // Only a draft offer held by this company can take a tail; any other case throws.
        if (c.Status != ContractStatus.Offered || c.OfferedToCompanyId != company.Id)
            throw new InvalidOperationException("There's no offer held for you on that contract.");
        var jet = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct)
            ?? throw new InvalidOperationException("No such aircraft.");
        if (jet.OwnerCompanyId != company.Id || jet.Trashed || jet.Status == AircraftStatus.Delivery)
            throw new InvalidOperationException($"{jet.Registration} isn't yours to name for a contract.");
        var rentStop = FleetService.RentedOutProblem(jet);
        if (rentStop is not null) throw new InvalidOperationException(rentStop);

        // The legs are loaded untracked because this method only reads them.
        var legs = await db.ContractOccurrences.AsNoTracking().Where(o => o.ContractId == contractId).OrderBy(o => o.DepartsUtc).ToListAsync(ct);
        var customerJet = ContractFlightPolicy.WithCustomerCabin(
            aircraftId, await CabinBodyAsync(db, aircraftId, ct), c.PassengerCount);
        // Blockers are reported but don't stop the naming: the tail is saved even when the list is
        // non-empty.
        var blockers = await AircraftBlockers(db, c, legs, customerJet, ct);

        c.AircraftId = aircraftId;
        await ((DbContext)db).SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Company} names {Reg} (clear: {Clear})", c.ContractKey, company.Name, jet.Registration, blockers.Count == 0);
        return blockers;
    }

    /// <summary>
    /// Opens the leg's trip on its drawn aircraft, as if the booking happened one hour before
    /// departure.
    /// </summary>
    async Task<Trip?> BookAsync(SaveDbContext db, Contract c, ContractOccurrence o, CancellationToken ct)
    {
        // The aircraft is the schedule's (CHARTER-CONTRACTS.md "three drawn
        // objects"): the trip pins the drawn tail, not whichever aircraft
        // the day's first free job would find.
        var t = await Clients.OpenTripAsync(
            db, c.ClientId, o.FromIcao, o.ToIcao, o.DepartsUtc, charter.BlockSpeedKts,
            charter.DepartureWindowHours, o.AircraftId, now: o.DepartsUtc.AddHours(-1), ct);
        // The drawn leg's own number (amendments.md section 2), so an
        // extension reads the same flight in complementary sequence.
        t?.FlightNumberOrder = o.FlightNumberOrder;
        // When no trip could be opened, nothing is set and null is returned.
        return t;
    }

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

                // Further legs pin once their destination is known.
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
}
