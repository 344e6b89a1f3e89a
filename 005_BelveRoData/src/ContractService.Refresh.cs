/*
 * Runs one refresh of the contract board under a game-wide lock. Expired offers lapse or go to
 * tender, open tenders close and, when posting is enabled, new firm shuttles, direct offers,
 * shuttles and seasonal runs are drawn against one shared snapshot of usable airports and aircraft
 * classes. Awarding a contract splits its price across its legs, and newsworthy wins go to the
 * newswire. Each outcome moves the company's reputation with the client group and, for a named
 * client, that client's loyalty. Player messages gathered in _told are handed on only after the
 * database save.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Always records a ReputationEvent, but only touches loyalty when the contract names a client;
    /// the event's delta is rounded to 2 places, while After keeps the unrounded result.
    /// </summary>
    private async Task ApplyStandingAsync(SaveDbContext db, Company company, Contract c, double loyalty, double reputationDelta,
        string reason, DateTime now, CancellationToken ct)
    {
        double after = ReputationRules.Move(company.Reputation(c.ClientGroup), reputationDelta, reputation.GainBands);
        company.SetReputation(c.ClientGroup, after);

        var recorded = new ReputationEvent { CompanyId = company.Id, Group = c.ClientGroup, OccurredUtc = now,
            Delta = Math.Round(reputationDelta, 2), After = after, Reason = Clip(reason) };
        db.ReputationEvents.Add(recorded);

        // Contracts without a ClientId stop here, so their event keeps no loyalty figures.
        if (c.ClientId is not { } organisation)
            return;

        ClientRelation relation = await ClientRelations.RelationAsync(db, organisation, company.Id, ct);
        double before = relation.Loyalty;
        relation.Loyalty = ReputationRules.Move(relation.Loyalty, loyalty, reputation.GainBands);
        // Records the change actually applied after ReputationRules.Move, which can differ from
        // the requested loyalty.
        recorded.LoyaltyDelta = Math.Round(relation.Loyalty - before, 2);
        recorded.LoyaltyAfter = relation.Loyalty;
        // Any loyalty of zero or more resets the streak, so only consecutive negative trips count.
        relation.BadTripsInARow = loyalty < 0 ? relation.BadTripsInARow + 1 : 0;

        // Max(1, …) means a setting of 0 still needs one bad trip; with DormantAfterBadTrips 3 the
        // third negative trip in a row can make the client dormant if loyalty is also at or below
        // DormantAtLoyalty. Nothing here clears IsDormant.
        if (loyalty < 0 && relation.Loyalty <= reputation.DormantAtLoyalty
            && relation.BadTripsInARow >= Math.Max(1, reputation.DormantAfterBadTrips))
            relation.IsDormant = true;
    }

    /// <summary>Post a taken contract on the newswire when it is big enough to be news.</summary>
    private async Task PostTakenAsync(SaveDbContext db, Contract c, string winner, decimal agreed, bool tendered,
        CancellationToken ct)
    {
        if (wire is null || !ContractNews.IsNews(c, agreed, options.News))
            return;

        string? at = c.OriginIcao;
        // An empty RegionId is passed as null, the same as a missing one.
        await wire.PostAsync(db, NewsPost.Airport(at, c.RegionId is { Length: > 0 } region ? region : null,
            "contract.won", ContractNews.Headline(c, winner, tendered), ContractNews.Key(c))
            with { Detail = ContractNews.Detail(c), Weight = options.News.Weight }, ct);
    }

    /// <summary>
    /// Keeps at most 200 characters: a 250-character reason becomes its first 199 characters plus
    /// the ellipsis.
    /// </summary>
    private static string Clip(string s) => s.Length <= 200 ? s : s[..199] + "…";

    private void Award(Contract c, IReadOnlyList<ContractOccurrence> legs, Guid companyId, Aircraft jet,
        decimal price, DateTime now)
    {
        c.Status = ContractStatus.Active;
        c.CompanyId = companyId;
        c.AircraftId = jet.Id;
        c.Price = price;
        c.AwardedUtc = now;

        // The price is apportioned across the legs on their market value.
        var shares = ContractRules.Shares(legs.Select(o => o.MarketPrice).ToList(), price);
        for (var i = 0; i < legs.Count; i++)
        {
            ContractOccurrence leg = legs[i];
            leg.CompanyId = companyId;
            leg.Price = shares[i];
            // A leg still untaken that departs before now plus DepartureWindowHours is settled as
            // missed. With a 2-hour window, a leg leaving in 1 hour is missed and one leaving in 3
            // hours stays untaken.
            if (leg.Status == OccurrenceStatus.Scheduled && leg.DepartsUtc < now.AddHours(charter.DepartureWindowHours))
            {
                leg.Status = OccurrenceStatus.Missed;
                leg.Note = "Due before the contract was taken: not flown, not charged.";
                leg.SettledUtc = now;
            }
        }
    }

    /// <summary>This week's run from a firm's HQ: to the given office, or else to its offices and the booker's meetings in a drawn order.</summary>
    private async Task<ContractDraft?> FirmShuttleDraftAsync(Firm firm, Client booker, string? office, DrawWorld world, DateTime now,
        CancellationToken ct)
    {
        if (!world.Usable.TryGetValue(firm.HqIcao, out DestinationAirport hq)
            || !world.Profiles.TryGetValue(booker.PreferredClass, out ClassProfile profile))
            return null;

        var random = new Random(StableSeed($"{firm.Id}:firm-shuttle:{Week(now)}"));
        // Without a given office, the shuffled offices come before the shuffled meeting airports,
        // and Distinct keeps the first occurrence, so an airport in both lists keeps its office
        // position.
        IEnumerable<string> candidates = office is null
            ? firm.OfficeList.OrderBy(_ => random.Next()).Concat(booker.Profile.MeetingIcaos.OrderBy(_ => random.Next()))
            : new[] { office };
        // Airports missing from the usable set are dropped; if none remain, no draft is made.
        var destinations = candidates.Distinct().Where(world.Usable.ContainsKey)
            .Select(i => world.Usable[i]).ToList();
        if (destinations.Count == 0)
            return null;

        string? hqCountry = await board.CountryAsync(hq.Icao, ct);
        // The same Random goes on to Shuttle, so the draws used for ordering above shift every
        // later draw.
        return ContractOffers.Shuttle(booker, hq, destinations, profile, now, options, charter, economy, random, hqCountry, cabin);
    }

    public async Task<IReadOnlyList<string>> RefreshAsync(CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using SaveDbContext db = await dbFactory.CreateDbContextAsync(ct);
            DateTime now = Now;
            var news = new List<string>();
            // Clears messages left from a previous refresh that failed before delivery.
            _told.Clear();

            DrawWorld world = await DrawWorldAsync(db, ct);
            await ExpireOffersAsync(db, world, now, news, ct);
            await CloseDueAsync(db, now, news, ct);

            if (options.Enabled)
            {
                // Computed once and shared, so clients given an offer in one posting step are not
                // added to this set for later steps.
                HashSet<Guid> busy = await BusyClientsAsync(db, ct);
                await RollFirmShuttleOffersAsync(db, busy, world, news, now, ct);
                await DirectOffersAsync(db, world, busy, news, now, ct);
                await GenerateShuttlesAsync(db, busy, now, ct, world);
                await PostSeasonsAsync(db, world, busy, now, ct);
            }

            await ClearOldAsync(db, now, ct);
            // All changes from every step are written in one save; messages are passed on to news
            // only after it succeeds.
            await db.SaveChangesAsync(ct);

            foreach ((Guid company, string line, DateTime utc) in _told)
                this.news?.Add(company, line, utc);
            _told.Clear();
            return news;
        }
    }

    private async Task<DrawWorld> DrawWorldAsync(SaveDbContext db, CancellationToken ct)
    {
        IReadOnlyDictionary<string, DestinationAirport> usable = (await board.AirportsAsync(ct)).Item1;
        List<AircraftType> types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // Aircraft types sharing a JetCardName collapse to the first one read.
        return new DrawWorld(usable, ClassProfiles.Build(types),
            types.GroupBy(t => t.JetCardName).ToDictionary(g => g.Key, g => g.First()));
    }

    /// <summary>
    /// Clients with any offered, tendered or active contract; the set removes repeats from clients
    /// holding several.
    /// </summary>
    private static async Task<HashSet<Guid>> BusyClientsAsync(SaveDbContext db, CancellationToken ct) =>
        (await db.Contracts.AsNoTracking()
            .Where(c => c.ClientId != null
                        && (c.Status == ContractStatus.Offered || c.Status == ContractStatus.Tendered
                            || c.Status == ContractStatus.Active))
            .Select(c => c.ClientId!.Value)
            .ToListAsync(ct)).ToHashSet();

    private static string Week(DateTime utc) =>
        $"{System.Globalization.ISOWeek.GetYear(utc)}-{System.Globalization.ISOWeek.GetWeekOfYear(utc):00}";

    private async Task ExpireOffersAsync(SaveDbContext db, DrawWorld world, DateTime now, List<string> news,
        CancellationToken ct)
    {
        List<Contract> expired = await db.Contracts
            .Where(c => c.Status == ContractStatus.Offered && c.OfferExpiresUtc <= now).ToListAsync(ct);

        foreach (Contract c in expired)
        {
            // Project offers always lapse, even when posting is disabled; other offers lapse only
            // when it is disabled and otherwise go to tender.
            if (c.Kind == ContractKind.Project)
            {
                await LapseProjectOfferAsync(db, c, now, ct);
                Tell(news, c.OfferedToCompanyId,
                    $"{Who(c)}'s project offer lapsed: its flights go to the board as they come, first to the company they're most loyal to.",
                    now);
                continue;
            }

            if (!options.Enabled)
            {
                await LapseAsync(db, c, now, ct);
                continue;
            }

            await ToTenderAsync(db, c, now, ct, world);
            Tell(news, c.OfferedToCompanyId,
                $"{Who(c)} put its {Kind(c)} {Route(c)} out to tender: you can still bid on it (Tenders).", now);
        }
    }

    private static async Task LapseAsync(SaveDbContext db, Contract c, DateTime now, CancellationToken ct)
    {
        c.Status = ContractStatus.Expired;
        c.EndedUtc = now;
        // Legs are loaded as tracked entities so they are deleted with the next save.
        db.ContractOccurrences.RemoveRange(
            await db.ContractOccurrences.Where(o => o.ContractId == c.Id).ToListAsync(ct));
    }

    private static async Task LapseProjectOfferAsync(SaveDbContext db, Contract c, DateTime now, CancellationToken ct)
    {
        await LapseAsync(db, c, now, ct);
        if (c.ProjectId is not { } projectId)
            return;

        // Agenda entries held for the lapsed project return to Pending so their flights can be
        // offered again.
        foreach (ClientAgendaEntry entry in await db.ClientAgendaEntries
                     .Where(e => e.ProjectId == projectId && e.Status == AgendaStatus.Posted).ToListAsync(ct))
        {
            entry.Status = AgendaStatus.Planned;
            entry.UpdatedUtc = now;
        }
    }

    private async Task ToTenderAsync(SaveDbContext db, Contract c, DateTime now, CancellationToken ct,
        DrawWorld? world = null)
    {
        c.Status = ContractStatus.Tendered;
        c.BidClosesUtc = now.AddHours(options.TenderHours);

        // Tracked legs are checked first because legs added in this refresh exist only in the
        // context until the save; the database is read only when none are tracked.
        List<ContractOccurrence> legs = db.ContractOccurrences.Local.Where(o => o.ContractId == c.Id).ToList();
        if (legs.Count == 0)
            legs = await db.ContractOccurrences.AsNoTracking().Where(o => o.ContractId == c.Id).ToListAsync(ct);

        // Callers without a snapshot get a freshly built one.
        world ??= await DrawWorldAsync(db, ct);
        await SeedNpcBidsAsync(db, c, legs, world, now, ct);
    }

    private async Task<ContractDraft?> ShuttleDraftAsync(Client client, DrawWorld world, DateTime now, CancellationToken ct)
    {
        ClientProfile profile = client.Profile;
        // Only corporate clients with a company and at least one meeting airport get a shuttle.
        if (client.Group != ClientGroup.Corporate || client.Company is null || profile.MeetingIcaos.Count == 0)
            return null;

        // HqIcao takes priority over HomeIcao.
        string? hqIcao = profile.HqIcao ?? client.HomeIcao;

        if (!world.Usable.TryGetValue(hqIcao!, out DestinationAirport hq)
            || !world.Profiles.TryGetValue(client.PreferredClass, out ClassProfile profile_))
            return null;

        var random = new Random(StableSeed($"{client.Id}:shuttle:{Week(now)}"));
        // Unlike the firm run, repeats and unusable airports are removed before shuffling, so the
        // number of random draws depends on how many meetings remain.
        var meetings = profile.MeetingIcaos.Distinct().Where(world.Usable.ContainsKey)
            .Select(i => world.Usable[i]).OrderBy(_ => random.Next()).ToList();

        if (meetings.Count == 0)
            return null;

        string? hqCountry = await board.CountryAsync(hq.Icao!, ct);
        return ContractOffers.Shuttle(client, hq, meetings, profile_, now, options, charter, economy, random, hqCountry, cabin);
    }
}
