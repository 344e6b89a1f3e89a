/*
 * Carries out firm life in a region run. A firm that leaves its network hands the head office on,
 * or dissolves the network, and its stranded network dates are cancelled. Spin-off firms are
 * founded with a seeded id and a name that is not already taken. Bookings are released at no
 * charge along with their unflown return trips. Roadshows with nobody yet departed are called off,
 * open projects close, and client career events are written to history as JSON. The shown methods
 * only change tracked entities on the SaveDbContext they are given and never call SaveChanges
 * themselves.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.News;
using BelveRo.Core.Randomness;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// <item>Firm life: the weekly order, decay, growth, mergers, and
/// projects.</item>
/// </summary>
public sealed partial class FirmLifeService
{
    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly FirmLifeOptions _options;
    private readonly IWorldSecret _seeds;
    private readonly ILogger<FirmLifeService> _logger;
    private readonly AccountsOptions? _accounts;
    private readonly EconomyOptions? _economy;
    private readonly OperatorOptions? _operatorBooks;
    private readonly MarketTotals? _totals;
    private readonly BelveRo.Core.Charters.CharterOptions? _charters;
    private readonly ClientCancelOptions? _cancels;
    private readonly ClientLivesOptions? _lives;
    private readonly CompanyNewsLog? _news;
    private readonly TimeProvider _time;
    private readonly JetCardService? _jetCards;
    private readonly OperatorRelationStore? _relations;
    private readonly Newswire? _newswire;

    // The kinds the firms' news goes out under.
    private const string HealthKind = "firm.health", FoldedKind = "firm.folded", TalksKind = "firm.talks",
        SplitKind = "firm.split", JoinedKind = "firm.joined", FoundedKind = "firm.founded", BoughtKind = "firm.bought",
        BlockedKind = "firm.blocked";

    /// <summary>
    /// Only the first five arguments are required. Each option left null switches its part off:
    /// no accounts options leave a founded firm's size as drawn, no economy or operator options
    /// leave a cancelled trip's sub-charter as it is, no cancel options keep the bookings.
    /// </summary>
    public FirmLifeService(IDbContextFactory<SaveDbContext> saves, FirmLifeOptions options, IWorldSecret seeds,
        TimeProvider time, ILogger<FirmLifeService> _logger, AccountsOptions? accounts = null,
        EconomyOptions? economy = null, OperatorOptions? operatorBooks = null, MarketTotals? totals = null,
        BelveRo.Core.Charters.CharterOptions? charters = null, ClientCancelOptions? cancels = null,
        ClientLivesOptions? lives = null, CompanyNewsLog? news = null, JetCardService? jetCards = null,
        OperatorRelationStore? relations = null, Newswire? newswire = null)
    {
        _saves = saves;
        _options = options;
        _seeds = seeds;
        _time = time;
        this._logger = _logger;
        _accounts = accounts;
        _economy = economy;
        _operatorBooks = operatorBooks;
        _totals = totals;
        _charters = charters;
        _cancels = cancels;
        _lives = lives;
        _news = news;
        _jetCards = jetCards;
        _relations = relations;
        _newswire = newswire;
    }

    /// <summary>Whether firms live at all in this world.</summary>
    public bool On => _options.Enabled;

    /// <summary>
    /// The firms' month for every market region that has one due, in region order; a region that
    /// fails is logged and the rest go on.
    /// </summary>
    public async Task<IReadOnlyList<FirmMonthRun>> MonthAsync(CancellationToken ct = default)
    {
        var ran = new List<FirmMonthRun>();
        if (!On) return ran;
        var now = _time.GetUtcNow().UtcDateTime;
        List<string> regions;
        await using (var db = await _saves.CreateDbContextAsync(ct))
            regions = await db.MarketRegions.AsNoTracking().Select(r => r.RegionId).OrderBy(r => r).ToListAsync(ct);
        foreach (var regionId in regions)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                if (await RunAsync(regionId, now, ct) is { } run) ran.Add(run);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _logger.LogWarning(e, "The firms' month failed for {Region}", regionId);
            }
        }
        return ran;
    }

    /// <summary>
    /// The people with a dated booking, charter or agreement around a firm. A
    /// person with nothing booked with it is not reached — a close is no
    /// conferral to anyone at a distance.
    /// </summary>
    private static async Task<List<Guid>> KnowersAsync(
        SaveDbContext save,
        Guid firmId,
        CancellationToken ct)
    {
        // This is left as a query and not run here, so it becomes a subquery of the relation
        // lookup below.
        var people = save.Clients.Where(c => c.FirmId == firmId).Select(c => c.Id);

        // Views of one world, not visibility: the firm's closure names people
        // and companies across ALL live saves.
        var open = save.Companies.IgnoreQueryFilters(["Company"])
            .Where(c => c.DeletedUtc == null)
            .Select(c => c.Id);

        // Returns company ids, not client ids. It keeps each undeleted company with a non-dormant
        // relation to one of the firm's clients that has collected a card or flown at least one
        // trip. Distinct keeps a company related to several of the firm's clients only once.
        return await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => people.Contains(r.ClientId)
                        && !r.IsDormant
                        && (r.CardCollectedUtc != null || r.TripsFlown > 0)
                        && open.Contains(r.CompanyId))
            .Select(r => r.CompanyId)
            .Distinct()
            .ToListAsync(ct);
    }

    /// <summary>
    /// A network ending for one of its firms: it leaves, and its dated plans
    /// on other firms' books fall with it. Header office comes back over if
    /// the leaver held it; the network lives on past two firms, and past a
    /// floor of one it dissolves — the last firm needs no head office.
    /// </summary>
    internal static async Task LeaveNetworkAsync(
        SaveDbContext save,
        Firm firm,
        CancellationToken ct)
    {
        // A firm outside any network has nothing to leave, so the call does nothing.
        if (firm.NetworkId is not { } network)
        {
            return;
        }

        // Read before the flags are cleared, because the hand-over below depends on it.
        var wasHead = firm.IsHeadOffice;
        firm.NetworkId = null;
        firm.IsHeadOffice = false;

        // Folded firms no longer count as members, and the leaver is excluded by its id.
        var rest = await save.Firms
            .Where(f => f.NetworkId == network
                        && f.Id != firm.Id
                        && f.FoldedUtc == null)
            .ToListAsync(ct);
        // Example: in a network of three, one leaves and two remain, so the network lives on. In a
        // network of two, one leaves and the single survivor is cut loose.
        var dissolved = rest.Count <= 1;

        if (dissolved)
        {
            foreach (var alone in rest)
            {
                alone.NetworkId = null;
                alone.IsHeadOffice = false;
            }
        }
        else if (wasHead)
        {
            // When NextHeadOffice yields null, the null-conditional assignment sets nothing.
            FirmNetworks.NextHeadOffice(rest)?.IsHeadOffice = true;
        }

        // Runs in every branch, so the leaver's dates are dropped even when it was not the head
        // office.
        await DropNetworkDatesAsync(save, firm, rest, dissolved, ct);
    }

    /// <summary>
    /// The body of <see cref="LeaveNetworkAsync"/>: stranded network plans
    /// come off the calendars.
    /// </summary>
    internal static async Task DropNetworkDatesAsync(
        SaveDbContext save,
        Firm leaving,
        IReadOnlyList<Firm> rest,
        bool dissolved,
        CancellationToken ct)
    {
        // When the network dissolves, every former member's network dates go, so the survivors
        // join the leaver here. Otherwise only the leaver's own dates count. Each prefix is
        // 'firm:', the 32-digit id, then a colon, so one key matches at most one firm.
        var own = (dissolved ? rest.Append(leaving) : new[] { leaving })
            .Select(f => $"firm:{f.Id:N}:")
            .ToList();
        var others = dissolved
            ? new List<string>()
            : rest.Select(f => $"firm:{f.Id:N}:").ToList();

        var planned = new List<ClientAgendaEntry>();
        foreach (var prefix in own.Concat(others))
        {
            // One query per firm prefix, so the number of queries grows with the network size.
            planned.AddRange(await save.ClientAgendaEntries
                .Where(e => e.Status == AgendaStatus.Planned
                            && e.FirmDateKey != null
                            && e.FirmDateKey.StartsWith(prefix))
                .ToListAsync(ct));
        }

        // Only keys that IsNetworkKey accepts are treated as network plans. Other firm-keyed dates
        // stay, even when their prefix matched.
        foreach (var entry in planned.Where(
                     e => FirmNetworks.IsNetworkKey(e.FirmDateKey)))
        {
            var concernsLeaving = own.Any(p => entry.FirmDateKey!.StartsWith(p, StringComparison.Ordinal));
            // A surviving firm's plan is cancelled only when its PlaceIcao equals the leaver's
            // HqIcao, ignoring case. Its other plans stay booked.
            var concernsOther = others.Any(p => entry.FirmDateKey!.StartsWith(p, StringComparison.Ordinal))
                                && string.Equals(entry.PlaceIcao, leaving.HqIcao, StringComparison.OrdinalIgnoreCase);
            if (concernsLeaving || concernsOther)
            {
                entry.Status = AgendaStatus.Dropped;
            }
        }
    }

    /// <summary>
    /// Clear a firm's deal clock fields, wherever they hold the deal, and
    /// whatever the talks settled.
    /// </summary>
    private static void EndTalks(Firm f)
    {
        f.DealBuyerFirmId = null;
        f.DealOpenedUtc = null;
        f.DealSignsUtc = null;
    }

    /// <summary>
    /// A label's whole people: its members plus its head, who owns them.
    /// </summary>
    internal static int GroupPeople(
        IReadOnlyList<Firm> market,
        Firm f)
    {
        // The head is the firm's parent when the market list holds it. Otherwise it is the firm
        // itself, so a member whose parent is missing counts as its own head.
        var head = f.ParentFirmId is { } p
                   && market.FirstOrDefault(x => x.Id == p) is { } named
            ? named
            : f;

        // Only direct children of the head are added. Example: a head of 40 with members of 10 and
        // 5 gives 55, whichever of the three is passed in.
        return head.People + market
            .Where(x => x.ParentFirmId == head.Id)
            .Sum(x => x.People);
    }

    private Firm Found(
        RegionRun run,
        Client founder,
        Firm from,
        string sector)
    {
        // FoundedName gets a case-insensitive lookup of every firm name already in the run.
        var taken = run.Firms.Select(f => f.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var id = new byte[16];
        // The 16 id bytes are drawn from WorldRoll.Rng, keyed on the run seed, the founder id and
        // the parent firm's id. The bytes are then used as they come for the Guid.
        WorldRoll.Rng(run.Seed, founder.Id, $"firm:founded:{from.Id:N}").NextBytes(id);

        // The founder's industry wins when it is non-empty; otherwise the parent's industry
        // carries over. A spin-off starts with one person, Steady health and SplitFromFirmId
        // pointing back at the parent.
        var founded = new Firm
        {
            Id = new Guid(id),
            Name = FirmLife.FoundedName(founder.Name, sector, taken.Contains),
            RegionId = run.RegionId,
            Industry = founder.Profile.Industry.Length > 0 ? founder.Profile.Industry : from.Industry,
            Group = from.Group,
            HqIcao = founder.HomeIcao,
            FoundedUtc = run.Now,
            Health = "Steady",
            People = 1,
            SplitFromFirmId = from.Id,
            CreatedUtc = run.Now,
            UpdatedUtc = run.Now,
        };

        if (_accounts is not null)
        {
            founded.MaxTravellers = Firms.MaxTravellersOf(founded.Id, _accounts);
        }

        founded.AssistantName = Firms.AssistantName(founded.Id, founder.Household?.Assistant);

        // The new firm goes into the context and into the run's firm and trading lists, so later
        // steps of the same run see it before anything is saved.
        run.Save!.Firms.Add(founded);
        run.Firms.Add(founded);

        run.Trading.Add(founded);

        return founded;
    }

    /// <summary>
    /// Write one of the client's own career events into the personal
    /// history.
    /// </summary>
    private static void History(
        SaveDbContext save,
        Guid clientId,
        ClientHistoryKind kind,
        DateTime now,
        string line,
        object data)
    {
        // Data is serialized with the default System.Text.Json options.
        save.ClientHistories.Add(new ClientHistory
        {
            ClientId = clientId,
            Kind = kind,
            AtUtc = now,
            Line = line,
            Data = JsonSerializer.Serialize(data),
        });
    }

    private async Task ReleaseBookingsAsync(
        SaveDbContext save,
        IEnumerable<Trip> bookings,
        string why,
        DateTime now,
        Dictionary<Guid, int> released,
        CancellationToken ct)
    {
        // A released booking's return trip goes with it, as long as that one
        // is still scheduled and has not left the blocks.
        var gone = new List<Guid>();
        // Each booking is tried on its own. A booking that is refused keeps its return trip as
        // well.
        foreach (var t in bookings)
        {
            if (await ReleaseBookingAsync(save, t, why, now, released, ct))
            {
                gone.Add(t.Id);
            }
        }

        if (gone.Count == 0)
        {
            return;
        }

        // Only one level is followed: the return trip of a released return trip is not looked up
        // again. The Company filter is ignored so that return trips of every company are found.
        foreach (var leg in await save.Trips.IgnoreQueryFilters(["Company"]).Include(t => t.Legs)
                     .Where(t => t.ReturnOfTripId != null
                                 && gone.Contains(t.ReturnOfTripId.Value)
                                 && t.Status == TripStatus.Booked
                                 && t.FirstBlockOutUtc == null)
                     .ToListAsync(ct))
        {
            // The result is ignored, so a return leg that cannot be released simply stays.
            await ReleaseBookingAsync(save, leg, why, now, released, ct);
        }
    }

    private async Task<bool> ReleaseBookingAsync(
        SaveDbContext save,
        Trip t,
        string why,
        DateTime now,
        Dictionary<Guid, int> released,
        CancellationToken ct)
    {
        // A trip under a subcharter that has already set off never releases.
        if (t.CompanyId is not { } company
            || t.Status != TripStatus.Booked
            || t.FirstBlockOutUtc != null
            || TripRules.CancelBlocker(t) != null)
        {
            // A trip stays as it is when it has no company, is not scheduled, is already out of
            // the blocks, or has a cancel blocker from TripRules.
            return false;
        }

        if (t.SubcharterId is { } sid)
        {
            // A subcharter counts as set off once its SetsOffUtc is at or before now, even if no
            // trip has left the blocks.
            var shipped = await save.Subcharters.AsNoTracking().IgnoreQueryFilters(["Company"])
                .AnyAsync(s => s.Id == sid && s.SetsOffUtc <= now, ct);
            if (shipped)
            {
                return false; // deemed set off — nobody puts theirs back
            }
        }

        if (t.SubcharterId is not null
            && _economy is not null && _operatorBooks is not null)
        {
            await SubcharterService.ReleaseForCancelAsync(
                save, t, null, now,
                _economy.Penalties, _operatorBooks, true, ct);
        }

        // The caller's reason starts the release message, and SettledUtc marks the trip closed at
        // this moment.
        ContractRules.Release(t,
            $"{why}: the booking is released at no charge.");
        t.SettledUtc = now;

        // Counts releases per company across all calls that share the dictionary. Example: two
        // trips of one company released in one pass take its entry from absent to 2.
        released[company] = released.GetValueOrDefault(company) + 1;
        _totals?.OnSaved(save, b => b.Cancelled(t, now));
        return true;
    }

    /// <summary>
    /// Call off every still-planned roadshow booked under a firm. A show with
    /// someone already set off stays; the rest release with the messaged
    /// reason.
    /// </summary>
    private async Task CallOffRoadshowsAsync(
        SaveDbContext save,
        Guid firmId,
        string why,
        DateTime now,
        Action<Guid, string> tell,
        CancellationToken ct)
    {
        // Both Planned and Moved shows are still to come, so both can be called off.
        foreach (var show in await save.Roadshows.IgnoreQueryFilters(["Company"])
                     .Where(r => r.FirmId == firmId
                                 && (r.Status == RoadshowStatus.Posted
                                     || r.Status == RoadshowStatus.Booked))
                     .ToListAsync(ct))
        {
            // A single trip out of the blocks keeps the whole show, and nothing of it is released.
            var anyDeparted = await save.Trips.IgnoreQueryFilters(["Company"])
                .Where(t => t.RoadshowId == show.Id)
                .AnyAsync(t => t.FirstBlockOutUtc != null, ct);
            if (anyDeparted)
            {
                continue;
            }

            // The show's clients are gathered with Distinct, so a client with several trips on the
            // show is passed once.
            var released = await WithdrawClientsAsync(
                save,
                await save.Trips.IgnoreQueryFilters(["Company"])
                    .Where(t => t.RoadshowId == show.Id && t.ClientId != null)
                    .Select(t => t.ClientId!.Value)
                    .Distinct()
                    .ToListAsync(ct),
                show.Id,
                tell,
                why,
                now,
                ct);
            // Only the ids that ReleaseBusinessAsync returns get this message. The show is still
            // cancelled below when none are returned.
            foreach (var id in released.Keys)
            {
                tell(id, $"{why}: its roadshow is called off, and your booking is released at no charge.");
            }

            show.Status = RoadshowStatus.CalledOff;
            show.UpdatedUtc = now;

            // The show's open agenda entries come off with it.
            foreach (var e in await save.ClientAgendaEntries
                         .Where(e => e.Key == show.RoadshowKey
                                     && (e.Status == AgendaStatus.Planned
                                         || e.Status == AgendaStatus.Posted
                                         || e.Status == AgendaStatus.Contracted))
                         .ToListAsync(ct))
            {
                // Entries are matched by the show's RoadshowKey, and those in Followups status go
                // as well.
                e.Status = AgendaStatus.Dropped;
                e.UpdatedUtc = now;
            }
        }
    }

    /// <summary>
    /// Fold every open project of a firm: its planned briefs fall off the
    /// books.
    /// </summary>
    private static async Task LapseProjectsAsync(
        SaveDbContext save,
        Guid firmId,
        IReadOnlyList<Guid> people,
        DateTime now,
        CancellationToken ct)
    {
        // Planned and Logged projects are the open ones. Each is set to Done with EndedUtc at now.
        foreach (var project in await save.ClientProjects
                     .Where(p => p.FirmId == firmId
                                 && (p.Status == ProjectStatus.Planned
                                     || p.Status == ProjectStatus.Running))
                     .ToListAsync(ct))
        {
            project.Status = ProjectStatus.Completed;
            project.EndedUtc = now;
            project.UpdatedUtc = now;

            // Planned and Posted entries are cancelled here, and so are Contracted ones still to
            // come, whose bookings the fold has released; past Contracted entries keep their state.
            foreach (var entry in await save.ClientAgendaEntries
                         .Where(e => e.ProjectId == project.Id
                                     && (e.Status == AgendaStatus.Planned
                                         || e.Status == AgendaStatus.Posted
                                         || (e.Status == AgendaStatus.Contracted && e.StartUtc > now)))
                         .ToListAsync(ct))
            {
                entry.Status = AgendaStatus.Dropped;
                entry.UpdatedUtc = now;
            }
        }
    }

    /// <summary>The firm's active people.</summary>
    private static Task<List<Guid>> PeopleAsync(SaveDbContext save, Guid firmId, CancellationToken ct) =>
        save.Clients.Where(c => c.FirmId == firmId && c.RetiredUtc == null).Select(c => c.Id).ToListAsync(ct);

    /// <summary>A deal that ends takes its visits and its signing off the calendars.</summary>
    private static async Task EndDealDatesAsync(SaveDbContext save, Guid buyerId, Guid targetId, string why,
        DateTime now, CancellationToken ct)
    {
        var key = FirmLife.DealKeyPrefix(buyerId, targetId);
        foreach (var e in await save.ClientAgendaEntries
                     .Where(e => e.Key.StartsWith(key) && e.Status == AgendaStatus.Planned).ToListAsync(ct))
        {
            e.Status = AgendaStatus.Dropped;
            e.UpdatedUtc = now;
        }
    }

    /// <summary>Posts the run's news: each company's lines as its own, and each public line at the
    /// firm's head office, at most <see cref="FirmNewsOptions.PublicPerRegionPerDay"/> a region. A
    /// line's key carries its fingerprint, so a line told twice posts once.</summary>
    private async Task PostNewsAsync(SaveDbContext save, FirmNewsBag news, DateTime now, CancellationToken ct)
    {
        if (_newswire is null || !_options.News.Enabled) return;
        foreach (var (company, line, kind) in news.Lines)
            await _newswire.PostAsync(save, NewsPost.Company(company, kind, line, $"{kind}:{Hash(line)}")
                with { AtUtc = now, Weight = _options.News.Weight }, ct);
        foreach (var p in news.Public.GroupBy(p => p.Firm.RegionId)
                     .SelectMany(g => g.Take(Math.Max(0, _options.News.PublicPerRegionPerDay))))
            await _newswire.PostAsync(save, NewsPost.Airport(p.Firm.HqIcao, p.Firm.RegionId, p.Kind, p.Headline,
                $"{p.Kind}:{Hash(p.Headline)}") with { AtUtc = now, Weight = _options.News.Weight }, ct);
    }

    /// <summary>A person leaves their firm to found their own. Its first call is the company they are
    /// most loyal to, at <see cref="FirmPeopleOptions.FirstCallLoyalty"/> or more; the companies that
    /// know them hear of it.</summary>
    private async Task FoundOwnAsync(RegionRun run, Client founder, Firm from, string sector, CancellationToken ct)
    {
        var made = Found(run, founder, from, sector);
        founder.Company = made.Name;
        founder.FirmId = made.Id;
        FirmPeople.Add(from, -1);
        await DropClientAgendaCascadeAsync(founder, run.Now, from, run.Save, ct);
        var firstCall = await run.Save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.ClientId == founder.Id && !r.IsDormant && r.Loyalty >= _options.People.FirstCallLoyalty)
            .OrderByDescending(r => r.Loyalty).ThenBy(r => r.CompanyId)
            .Select(r => (Guid?)r.CompanyId).FirstOrDefaultAsync(ct);
        History(run.Save, founder.Id, ClientHistoryKind.FirmFounded, run.Now, founder.Name + " founded " + made.Name,
            new FounderData(made.Id, from.Id, firstCall, false));
        foreach (var company in await KnowersOfAsync(run.Save, [founder.Id], ct))
            run.News.Add(company, FirmLife.FoundedLine(founder.Name, from.Name, made.Name, company == firstCall), FoundedKind);
        _logger.LogInformation("{Client} left {From} to found {New}", founder.Name, from.Name, made.Name);
    }

    /// <summary>A bid the regional ceiling held back: the companies that know the target hear who
    /// bid and why it was blocked, and the region hears a bid was blocked.</summary>
    private async Task BlockedAsync(RegionRun run, Firm target, FirmEvent e, string? sector, CancellationToken ct)
    {
        if (e.Other is not { } bidderId || run.Firms.FirstOrDefault(f => f.Id == bidderId) is not { } bidder) return;
        run.News.Tell(await KnowersAsync(run.Save, target.Id, ct),
            FirmLife.BlockedLine(bidder.Name, target.Name, e.SharePercent, sector ?? ""), BlockedKind);
        run.News.Public.Add(new FirmPublicLine(BlockedKind, FirmLife.BlockedPublic(target.Name), target, [bidder, target], target.Id));
    }

    /// <summary>
    /// A stable dedup fingerprint for a line — FNV-1a over its characters,
    /// hex.
    /// </summary>
    private static string Hash(string line)
    {
        // Each UTF-16 char is XORed in as a whole 16-bit value and then multiplied. In the default
        // unchecked context, the product wraps at 64 bits.
        var h = 14695981039346656037UL;
        foreach (var c in line)
        {
            h = (h ^ c) * 1099511628211UL;
        }

        // The x16 format gives exactly 16 lowercase hex digits, so equal lines give the same
        // fixed-length string.
        return h.ToString("x16");
    }
}
