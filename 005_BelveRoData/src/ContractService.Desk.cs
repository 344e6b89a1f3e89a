/*
 * Another version's contracts desk, moved out of ContractService.2.cs: the list over bidding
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
    /// Takes a customer's offer with the given aircraft. It refuses dormant clients and re-stamps
    /// the legs for the contract's kind. It then either opens a project in one step, or books every
    /// leg as a trip before marking the contract Agreed.
    /// </summary>
    public async Task<IReadOnlyList<string>> AcceptOfferAsync(Guid contractId, Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct)
            ?? throw new InvalidOperationException("That contract is shut.");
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
}
