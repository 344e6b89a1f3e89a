/*
 * Runs the hourly roadshow cycle for the charter market. RefreshAsync holds the game lock and uses
 * one save context for three steps in order. It first moves roadshow trips whose first call has
 * lapsed into open tender, then settles roadshows that ended at least an hour ago, then rolls for
 * new ones. A new roadshow gets a plan of stops from the financial-centre list, a trip, an agenda
 * entry for each traveller and a first call. Nothing is written until the single SaveChangesAsync
 * at the end, which is why PostInRegionAsync also reads the context's Local roadshows.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Randomness;

namespace BelveRo.Data;

/// <summary>The corporate roadshow. A firm flies part of its staff and its bankers around several
/// financial centres. The operator holding the firm's agreement, or its preferred company, gets the
/// first call; after that the firm tenders the trip.</summary>
public sealed class RoadshowService
{
    /// <summary>Catalogue kind on the airport's notice channel — the bulletin.</summary>
    public const string ListingKind = "account.roadshow";

    /// <summary>How many of a region's firms are drawn as candidates for each roadshow roll.</summary>
    const int FirmSample = 30;

    IDbContextFactory<SaveDbContext> _saveFactory;
    CharterBoardService _board;
    TenderService _tenders;
    CharterOptions _charters;
    EconomyOptions _economy;
    RoadshowOptions _options;
    AccountsOptions _accounts;
    IWorldSecret _secret;
    TimeProvider _time;
    ILogger<RoadshowService> _logger;
    /// <summary>
    /// Both news sinks are optional; when null, their posts are skipped and the lines still go into
    /// the returned list.
    /// </summary>
    CompanyNewsLog? _companyNews;
    Newswire? _newswire;
    readonly GameLock _game;
    /// <summary>
    /// Centres() fills this cache once per instance, and later calls reuse it.
    /// </summary>
    IReadOnlyList<FinancialCentre>? _centres;

    public RoadshowService(IDbContextFactory<SaveDbContext> saveFactory, CharterBoardService board,
        TenderService tenders, CharterOptions charters, EconomyOptions economy, RoadshowOptions options,
        AccountsOptions accounts, IWorldSecret secret, TimeProvider time, ILogger<RoadshowService> logger,
        GameLock? game = null, CompanyNewsLog? companyNews = null, Newswire? newswire = null)
    {
        (_saveFactory, _board, _tenders, _charters, _economy, _options, _accounts, _secret, _time, _logger, _companyNews, _newswire) =
            (saveFactory, board, tenders, charters, economy, options, accounts, secret, time, logger, companyNews, newswire);
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// All times come from the injected TimeProvider as UTC.
    /// </summary>
    DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>Tender the roadshows whose first call has lapsed, settle the concluded ones, then
    /// post new ones where the hour's roll hits.</summary>
    public async Task<IReadOnlyList<string>> RefreshAsync(CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
            // The clock is read once, so tendering, settling and posting all judge deadlines
            // against the same instant.
            DateTime now = Now;
            // The world seed drives every roll below, so the same seed and hour give the same
            // regions, firms, days and party sizes.
            long seed = await _secret.SeedAsync(ct);
            var news = new List<string>();
            await ToTenderAsync(db, now, ct);
            // Settling runs before posting because a firm with a Draft or Charterable roadshow is
            // never a candidate. The statuses changed here reach PostInRegionAsync through the
            // context's Local view.
            await SettleAsync(db, now, news, ct);
            // Both switches must be on for new roadshows. Tendering and settling of existing ones
            // still run when either is off.
            if (_options.Enabled && _accounts.Enabled) { await PostAsync(db, seed, now, news, ct); }
            await db.SaveChangesAsync(ct);
            return news;
        }
    }

    IReadOnlyList<FinancialCentre> Centres()
    {
        // A missing CSV is cached as an empty list for the life of the instance, and PostAsync
        // then posts nothing.
        if (_centres is not null) { return _centres; }
        string path = Path.Combine(AppContext.BaseDirectory, "data", "financial-centres.csv");
        if (!File.Exists(path)) { return _centres = Array.Empty<FinancialCentre>(); }
        using StreamReader reader = File.OpenText(path);
        return _centres = Roadshows.ParseCentres(reader);
    }

    async Task PostAsync(SaveDbContext db, long seed, DateTime now, List<string> news, CancellationToken ct)
    {
        (DateTime from, DateTime hour) = await RollMarks.TakeAsync(db, "roadshow", now, ct);
        // TakeAsync hands back the span of hours not yet rolled; from later than hour means there
        // is nothing to roll.
        if (from > hour || Centres().Count == 0) { return; }
        foreach (Region region in _board.Regions())
        {
            // The yearly rate for the region's size becomes a chance per single hour.
            double chance = Agreements.HourlyChance(_options.PerYearBySize, region.Size, 1, _charters.Market);
            // The span is inclusive: from 08:00 to 10:00 rolls three hours.
            for (DateTime h = from; h <= hour; h = h.AddHours(1))
            {
                // The hit is decided from the seed, region and hour alone, so re-rolling an hour
                // gives the same answer.
                if (!Agreements.RegionHit("roadshow", region.Id, h, chance, seed)) { continue; }
                await PostInRegionAsync(db, region.Id, h, seed, now, news, ct);
            }
        }
    }

    async Task PostInRegionAsync(SaveDbContext db, string regionId, DateTime hour, long seed, DateTime now,
        List<string> news, CancellationToken ct)
    {
        // Only firms with Group 0 and a known head-office airport can host a roadshow.
        IQueryable<Firm> pool = db.Firms.AsNoTracking()
            .Where(f => f.RegionId == regionId && f.Group == 0 && f.HqIcao != "");
        int firms = await pool.CountAsync(ct);
        if (firms == 0) { return; }
        // The generator is keyed by region and hour, so both the sample window and the final pick
        // repeat for the same hour.
        Random pick = WorldRoll.Rng(seed, regionId, $"roadshow-pick:{hour:yyyyMMddHH}");
        // The sample is a run of up to 30 firms in Id order from a drawn offset. With 100 firms,
        // Next(71) gives an offset from 0 to 70. With 10 firms, Next(1) gives 0 and all 10 are
        // taken.
        List<Firm> sample = await pool.OrderBy(f => f.Id)
            .Skip(pick.Next(Math.Max(1, firms - FirmSample + 1))).Take(FirmSample).ToListAsync(ct);
        var ids = sample.Select(f => f.Id).ToList();
        // Roadshows added or changed earlier in this refresh are unsaved, so they are read from
        // the tracked Local set.
        var local = db.Roadshows.Local.Where(r => ids.Contains(r.FirmId))
            .Select(r => new { r.Id, r.FirmId, r.Kind, r.Status, r.StartsUtc }).ToList();
        var past = await db.Roadshows.AsNoTracking().Where(r => ids.Contains(r.FirmId))
            .Select(r => new { r.Id, r.FirmId, r.Kind, r.Status, r.StartsUtc }).ToListAsync(ct);
        // Local copies replace saved rows with the same Id, so an unsaved status change wins over
        // the stored one.
        past = past.Where(s => local.All(l => l.Id != s.Id)).Concat(local).ToList();
        // A candidate needs a roadshow kind for its industry and no roadshow still in Draft or
        // Charterable. Roadshows.Due must also pass, given whether it has ever held a corporate
        // roadshow and when its latest listing one started.
        List<Firm> candidates = sample.Where(f =>
            Roadshows.KindFor(f.Industry, _options) is { } kind &&
            !past.Any(r => r.FirmId == f.Id && r.Status is RoadshowStatus.Posted or RoadshowStatus.Booked) &&
            Roadshows.Due(kind, past.Any(r => r.FirmId == f.Id && r.Kind == RoadshowKind.Listing),
                past.Where(r => r.FirmId == f.Id && r.Kind == RoadshowKind.Fundraising).Max(r => (DateTime?)r.StartsUtc), now, _options)).ToList();
        if (candidates.Count == 0) { return; }
        Guid pickedId = candidates[pick.Next(candidates.Count)].Id;
        // The sample was read without tracking, so the chosen firm is loaded again as a tracked
        // entity.
        Firm firm = await db.Firms.FirstAsync(f => f.Id == pickedId, ct);
        await OpenAsync(db, firm, seed, now, news, ct);
    }

    /// <summary>Open one roadshow for a firm: plan its stops, put it on the party's agendas and give
    /// the first call.</summary>
    internal async Task<Roadshow?> OpenAsync(SaveDbContext db, Firm firm, long seed, DateTime now, List<string> news,
        CancellationToken ct)
    {
        RoadshowKind? kind = Roadshows.KindFor(firm.Industry, _options);
        if (kind is not { } rs) { return null; }
        var staff = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == firm.Id && c.RetiredUtc == null)
            .Select(c => new { c.Id, c.Name, c.CreatedUtc })
            .ToListAsync(ct);
        // A firm without staff gets no roadshow.
        if (staff.Count == 0) { return null; }
        Guid lead = Firms.FirstTraveller(staff.Select(t => (t.Id, t.CreatedUtc)));
        // With PostDaysAhead of [7, 21], Next(7, 22) places the day 7 to 21 days ahead, drawn per
        // firm and month. Any other shape falls back to 14 days.
        DateTime day = now.Date.AddDays(_options.PostDaysAhead is [int earliest, int latest]
            ? WorldRoll.Rng(seed, firm.Id, $"roadshow-day:{now:yyyy-MM}").Next(earliest, latest + 1)
            : 14);
        string key = Roadshows.Key(firm.Id, day);
        // The key is built from firm and day, and a saved roadshow with the same key stops a
        // second one for that firm and day.
        if (await db.Roadshows.AnyAsync(r => r.RoadshowKey == key, ct)) { return null; }
        // Party size is drawn inclusively from BoardTravellers and capped by the staff count. With
        // [2, 5] and three staff, the party is at most 3.
        int partySize = _accounts.BoardTravellers is [int fewest, int most]
            ? Math.Min(staff.Count, WorldRoll.Rng(seed, key, "party").Next(fewest, most + 1))
            : 1;
        // The lead always travels and comes first; at least one traveller is kept even if the
        // drawn size is zero.
        List<Guid> aboard = new[] { lead }.Concat(staff.Select(t => t.Id).Where(id => id != lead))
            .Take(Math.Max(1, partySize)).ToList();
        int bankers = Roadshows.Bankers(key, _options, seed);
        (IReadOnlyDictionary<string, DestinationAirport> usable, _) = await _board.AirportsAsync(ct);
        var profiles = ClassProfiles.Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct));
        string country = await _board.CountryAsync(firm.HqIcao, ct);
        // The plan is sized for travellers plus bankers. Airports outside the usable set have no
        // coordinates, and a null plan abandons the roadshow.
        RoadshowPlan? plan = Roadshows.Draw(key, firm.HqIcao, Centres(),
            icao => usable.TryGetValue(icao, out DestinationAirport? a) ? (a.Latitude, a.Longitude) : null,
            day, aboard.Count + bankers, c => profiles.GetValueOrDefault(c),
            _charters, _economy, _options, seed, country);
        if (plan is null) { return null; }
        string title = Roadshows.Title(firm.Name, rs, plan.Stops.Count, plan.Days);
        // The named travellers exclude the lead, who is passed to the trip separately.
        List<string> names = staff.Where(t => aboard.Contains(t.Id) && t.Id != lead).Select(t => t.Name).ToList();
        (DateTime callUntil, DateTime lastMoment) = Roadshows.OfferTimes(now, plan.FirstDepartsUtc, _options);
        // PartyIds is a comma-joined list of Guids that SettleAsync parses back.
        var roadshow = new Roadshow
        {
            FirmId = firm.Id, FirmName = firm.Name, RegionId = firm.RegionId, HqIcao = firm.HqIcao,
            RoadshowKey = key, Kind = rs, Status = RoadshowStatus.Posted, LeadClientId = lead,
            PartyIds = string.Join(",", aboard), Bankers = bankers,
            StartsUtc = plan.FirstDepartsUtc, EndsUtc = plan.LastLandsUtc,
            StopsJson = System.Text.Json.JsonSerializer.Serialize(plan.Stops),
            CreatedUtc = now, UpdatedUtc = now,
        };
        string lead_name = staff.First(t => t.Id == lead).Name;
        // The party text reads like "two names and 3 bankers", or just "3 bankers" when the lead
        // flies alone.
        Trip trip = Roadshows.ToTrip(plan, roadshow.Id, title, lead, lead_name, firm.Name, firm.RegionId,
            firm.HqIcao, aboard.Count + bankers,
            names.Count > 0 ? $"{string.Join(", ", names)} and {bankers} bankers" : $"{bankers} bankers",
            now, lastMoment, _charters);
        roadshow.TripId = trip.Id;
        db.Roadshows.Add(roadshow);
        db.Trips.Add(trip);
        foreach (Guid c in aboard)
        {
            // Each traveller gets a one-way planning entry from head office to the last stop, tied
            // to the trip and the roadshow key.
            db.ClientAgendaEntries.Add(new ClientAgendaEntry
            {
                ClientId = c, RegionId = firm.RegionId, Kind = AgendaKind.Business, Key = key,
                Title = title, OriginIcao = firm.HqIcao, PlaceIcao = plan.Stops[^1].Icao,
                StartUtc = plan.FirstDepartsUtc, Importance = 4, Party = aboard.Count + bankers,
                TripType = TripType.Executive, Status = AgendaStatus.Planned, TripId = trip.Id,
                FirmDateKey = key, PostAtUtc = now, LastMomentUtc = lastMoment, CreatedUtc = now, UpdatedUtc = now,
            });
        }
        // The whole non-retired staff, not only the party, enters the Deal state from the start
        // date to the day after the end date.
        List<Guid> all = await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == firm.Id && c.RetiredUtc == null).Select(c => c.Id).ToListAsync(ct);
        await ClientStateWrites.BeginAsync(db, all, "Deal", $"Deal season: the {firm.Name} roadshow",
            now, _board.ClientStatesOptions, ct, roadshow.StartsUtc.Date, roadshow.EndsUtc.Date.AddDays(1), null, "roadshow");
        // The first call runs last because it may change the trip and roadshow that were just
        // added.
        await FirstCallAsync(db, firm, roadshow, trip, callUntil, now, news, ct);
        _logger.LogInformation("Roadshow {Key}: {Title} ({Class}, {Price:N0} USD)", key, title, plan.Class, plan.Price);
        return roadshow;
    }

    async Task FirstCallAsync(SaveDbContext db, Firm firm, Roadshow show, Trip trip, DateTime callUntil, DateTime now,
        List<string> news, CancellationToken ct)
    {
        // The query ignores the Company filter so that agreements held by any company are seen. It
        // takes the most recently started one with status value 2.
        TravelAgreement? a = await db.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(a => a.FirmId == firm.Id && (int)a.Status == 2 && a.StartsUtc <= now).OrderByDescending(a => a.StartsUtc)
            .FirstOrDefaultAsync(ct);
        if (a?.OperatorId is { } op) // an operator's agreement takes the trip outright
        {
            trip.Status = TripStatus.Taken; trip.OperatorId = op; trip.OperatorName = a.HolderName; trip.TakenUtc = now;
            // Such a roadshow skips both first call and tender and becomes Charterable with that
            // operator.
            show.Status = RoadshowStatus.Booked; show.OperatorId = op;
            return;
        }
        // With no agreement company and no preferred company there is nobody to call first, so the
        // trip goes straight to open tender.
        if (a?.CompanyId is null && firm.PreferredCompanyId is null)
        {
            await OpenTenderAsync(db, trip, show, now, ct);
            return;
        }
        // An agreement's company takes precedence over the firm's preferred company.
        Guid first = a?.CompanyId ?? firm.PreferredCompanyId!.Value;
        if (a?.CompanyId is not null)
        {
            // The market price is kept so that OpenTenderAsync can restore it if the call lapses.
            trip.MarketPrice = trip.Price;
            CharterPricing.PriceAt(trip, Agreements.AtPercent(trip.Price, a.Percent));
            trip.AgreementId = a.Id;
        }
        trip.DirectToPlayer = true;
        trip.OfferedToCompanyId = first;
        trip.FirstCallUntilUtc = callUntil;
        trip.FirstCallReason = a is not null ? $"Your agreement: {trip.EventName}" : trip.EventName;
        // The line goes to the round's news and to the called company's own log.
        string line = $"{trip.EventName}: yours first until {callUntil:ddd HH:mm}Z, then the firm tenders it (Charter board).";
        news.Add(line);
        _companyNews?.Add(first, line, now);
    }

    /// <summary>Put the roadshow trips whose first call has lapsed out to tender.</summary>
    async Task ToTenderAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        // The trip must still be Open once its call deadline has passed, so trips already taken
        // are left alone.
        List<Trip> trips = await db.Trips
            .Where(t => t.RoadshowId != null && t.Status == TripStatus.Open && t.FirstCallUntilUtc <= now)
            .ToListAsync(ct);
        foreach (Trip trip in trips)
        {
            Roadshow? show = await db.Roadshows.FirstOrDefaultAsync(r => r.Id == trip.RoadshowId, ct);
            if (show is not null) { await OpenTenderAsync(db, trip, show, now, ct); }
        }
    }

    async Task OpenTenderAsync(SaveDbContext db, Trip trip, Roadshow show, DateTime now, CancellationToken ct)
    {
        // An agreement discount is undone before tender, so bidders see the market price.
        if (trip.AgreementId is not null && trip.MarketPrice > 0) { CharterPricing.PriceAt(trip, trip.MarketPrice); }
        (_, DateTime lastMoment) = Roadshows.OfferTimes(trip.PostedUtc, show.StartsUtc, _options);
        trip.Status = TripStatus.Tendered;
        trip.TenderKind = TenderKind.Roadshow;
        // Bids close at the last moment if it is still ahead. If it has passed, they close an hour
        // from now: at 10:00 with a last moment of 09:00, bidding closes at 11:00.
        trip.BidClosesUtc = trip.ExpiresUtc = lastMoment > now ? lastMoment : now.AddHours(1);
        trip.DirectToPlayer = false;
        trip.OfferedToCompanyId = null;
        trip.AgreementId = null;
        trip.DatedBy = DateTie.Tender;
        trip.MarketPrice = trip.Price;
        await _tenders.AddRoadshowBidsAsync(db, trip, ct);
    }

    /// <summary>Settle the concluded roadshows: a flown one goes on each traveller's history, sets the
    /// party celebrating and, for a corporate one, carries to the airport notice channel.</summary>
    async Task SettleAsync(SaveDbContext db, DateTime now, List<string> news, CancellationToken ct)
    {
        // Roadshows are settled one hour after their end, and only while still Draft or
        // Charterable.
        foreach (Roadshow show in await db.Roadshows
                     .Where(r => (r.Status == RoadshowStatus.Posted || r.Status == RoadshowStatus.Booked) && r.EndsUtc <= now.AddHours(-1))
                     .ToListAsync(ct))
        {
            // Trips are read without the Company filter and untracked, so every company's legs are
            // seen without being changed here.
            List<Trip> trips = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.RoadshowId == show.Id).ToListAsync(ct);
            // The first non-null CompanyId among the legs counts as the winning company.
            Guid? won = trips.Select(p => p.CompanyId).FirstOrDefault(c => c is not null);
            // && binds tighter than ||. The roadshow counts as flown either when an operator holds
            // it and every leg is Taken or Flown, or when a company won, legs exist, and all of
            // them flew on time.
            bool flown = show.OperatorId is not null && trips.All(p => p.Status == TripStatus.Taken || p.Status == TripStatus.Completed)
                || won is not null && trips.Count > 0
                    && trips.All(p => p.Status == TripStatus.Completed && !p.DepartedLate && !p.ArrivedLate);
            if (!flown)
            {
                // A roadshow that was not fully flown is Celebrated if any leg flew or a company
                // won; only one with neither is Cancelled.
                show.Status = trips.Any(p => p.Status == TripStatus.Completed) || won is not null
                    ? RoadshowStatus.Missed : RoadshowStatus.CalledOff;
                continue;
            }
            show.Status = RoadshowStatus.Flown;
            show.CompanyId = won;
            var stops = System.Text.Json.JsonSerializer.Deserialize<List<RoadshowStop>>(show.StopsJson) ?? [];
            // Stop days count from zero: stops on days 0, 1 and 2 make a three-day roadshow.
            int days = stops.Count == 0 ? 1 : stops.Max(s => s.Day) + 1;
            var holder = won is { } winner
                ? await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(x => x.Id == winner).Select(x => new { x.Name, x.RankingsHidden }).FirstOrDefaultAsync(ct)
                : null;
            // Without a winning company, the label is the first leg's operator name, falling back
            // to the generic text when there are no legs or that name is null.
            string private_label = holder is null
                ? trips.Select(p => p.OperatorName).FirstOrDefault() ?? "a private charter operator"
                : Firms.PublicOperator(holder.Name, holder.RankingsHidden);
            string line = Roadshows.ListingLine(show.FirmName, stops.Count, days, private_label);
            // Only the travelling party receives history entries and the Celebrating state, not
            // the whole staff.
            List<Guid> party = show.PartyIds.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(Guid.Parse).ToList();
            foreach (Guid c in party)
            {
                db.ClientHistories.Add(new ClientHistory
                {
                    ClientId = c, Kind = ClientHistoryKind.Roadshow, AtUtc = now, Line = line,
                    Data = System.Text.Json.JsonSerializer.Serialize(new { roadshow = show.Id }),
                });
            }
            // "and after the days they gather again at the airport to celebrate the launch of
            // their joint initiative".
            await ClientStateWrites.BeginAsync(db, party, "Celebrating", "Celebrating the roadshow", now,
                _board.ClientStatesOptions, ct);
            // Only corporate roadshows reach the airport notice channel, and only when a newswire
            // is present and roadshow news is on.
            if (show.Kind != RoadshowKind.Listing || _newswire is null || !_options.News.Enabled) { continue; }
            Firm? firm = await db.Firms.AsNoTracking().FirstOrDefaultAsync(f => f.Id == show.FirmId, ct);
            if (firm is null) { continue; }
            // The public line uses the firm's public name under the newswire's discretion rules,
            // while the label for the private history line stays the same.
            string publicLine = Roadshows.ListingLine(Firms.PublicName(firm, Firms.DiscretionOf(firm, _newswire.Options.ClientStories)),
                stops.Count, days, private_label);
            // The post is keyed by the listing kind and the roadshow Id, and an empty region is
            // sent as null.
            await _newswire.PostAsync(db, NewsPost.Airport(show.HqIcao,
                    show.RegionId.Length > 0 ? show.RegionId : null, ListingKind, publicLine,
                    $"{ListingKind}:{show.Id:N}") with { Weight = _options.News.Weight, AtUtc = now }, ct);
            // The time of the public line is stamped on the roadshow alongside its Closed status.
            show.PublicLineUtc = now;
            news.Add(publicLine);
        }
    }
}
