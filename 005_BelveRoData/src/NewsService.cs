/*
 * Reads news items from the save database and shapes them into ticker pages. FeedAsync first
 * builds a stake, which maps the airports and regions a charter holds to labels. It then filters
 * rows by scope and by that stake, reads a widened newest-first window, and turns each row into a
 * NewsLine labelled with why it matters before NewsMix picks the page. PublicAsync serves
 * company-free rows to anyone and keeps unpaged results in a shared in-memory cache keyed by
 * region, airport and size. ReportAsync returns one stored weekly digest, and every call opens and
 * disposes its own context from the factory.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>A news page rendered newest first: the query, mixed; the read.</summary>
public sealed class NewsService : INewsService
{
    private IDbContextFactory<SaveDbContext> _saves;
    private CharterBoardService _board;
    private NewsOptions _options;
    private TimeProvider _time;
    /// <summary>The public page is cached, because anyone can ask for any page of it, and when there are enough players someone is always asking.</summary>
    private readonly ConcurrentDictionary<(string? RegionId, string? Icao, int Size), (DateTime At, IReadOnlyList<NewsItem> Page)> _publicPages = new();
    /// <summary>
    /// When the cache holds this many keys, the next unpaged miss empties it entirely before
    /// storing its page, so the count never passes this number.
    /// </summary>
    private const int MaxCachedPages = 200;

    /// <summary>The one service that draws the ticker: an items query, a mix of its own readings, and the stake it asks.</summary>
    public NewsService(IDbContextFactory<SaveDbContext> saves, CharterBoardService board, NewsOptions options, TimeProvider time) { _saves = saves; _board = board; _options = options; _time = time; }

    /// <summary>The feed, newest first: the rows older than <paramref name="before"/> when it is given, filtered to the charter's stake, then mixed by kind.</summary>
    public async Task<IReadOnlyList<NewsLine>> FeedAsync(NewsFilter filter = NewsFilter.NearYou, long? before = null, int limit = 50, CancellationToken ct = default)
    {
        // The stake is read on the same context, so it sees the same company scope as the items
        // query.
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        Stake stake = await StakeAsync(db, ct);
        IQueryable<NewsItem> q = db.NewsItems.AsNoTracking();
        if (db.ScopeCompanyId is null) q = q.Where(n => n.Scope != NewsScope.Company);   // the public feed does not carry what concerns one charter
        if (before is { } b) q = q.Where(n => n.Id < b);
        // The keys are copied into lists so the Contains calls below can be translated against
        // plain values.
        List<string> airports = stake.Airports.Keys.ToList(), regions = stake.Regions.Keys.ToList();
        // Kinds ending in ".detail" pass only when their airport is in the stake, and other kinds
        // are untouched; with no company scope the stake is empty, so no detail row passes.
        q = q.Where(n => !n.Kind.EndsWith(".detail") || (n.Icao != null && airports.Contains(n.Icao)));
        // Yours keeps only company rows. NearYou keeps world and company rows plus any row whose
        // airport or region is in the stake. Any other filter value adds no scope condition.
        if (filter == NewsFilter.Yours) q = q.Where(n => n.Scope == NewsScope.Company);
        else if (filter == NewsFilter.NearYou) q = q.Where(n => n.Scope == NewsScope.World || n.Scope == NewsScope.Company
            || (n.Icao != null && airports.Contains(n.Icao)) || (n.RegionId != null && regions.Contains(n.RegionId)));
        int size = Size(limit);
        NewsMixOptions mix = _options.Mix;
        // With mixing on, more rows than the page are read so the mix has something to choose
        // from: size 50 with ScanFactor 3 reads 150 rows, and a ScanFactor of 0 or less counts as
        // 1.
        List<NewsItem> rows = await q.OrderByDescending(n => n.Id).Take(mix.Enabled ? size * Math.Max(1, mix.ScanFactor) : size).ToListAsync(ct);
        // The mix gets each line's kind and a test that is true for company lines and for lines
        // carrying a stake label.
        return NewsMix.Select(rows.Select(n => Line(n, stake)).ToList(), size, l => l.Kind, l => l.IsCompanys || l.Why != null, mix);
    }

    /// <summary>A week's digest, the newest one unless a week is asked for by name.</summary>
    public async Task<WeeklyReport?> ReportAsync(string? week = null, CancellationToken ct = default)
    {
        await using SaveDbContext save = await _saves.CreateDbContextAsync(ct);
        // A blank week gives the report with the latest AtUtc. A named week is matched after
        // trimming and upper-casing, so case and stray spaces in the request do not matter. Null
        // when nothing matches.
        return string.IsNullOrWhiteSpace(week)
            ? await save.WeeklyReports.AsNoTracking().OrderByDescending(r => r.AtUtc).FirstOrDefaultAsync(ct)
            : await save.WeeklyReports.AsNoTracking().FirstOrDefaultAsync(r => r.Week == week.Trim().ToUpperInvariant(), ct);
    }

    // The public feed, for the ticker that stands over the map before there is anyone to log in.
    public async Task<IReadOnlyList<NewsItem>> PublicAsync(string? regionId = null, string? icao = null, long? before = null, int? limit = null, CancellationToken ct = default)
    {
        // Normalising before the key is built lets differently cased or spaced requests share one
        // cache entry.
        icao = string.IsNullOrWhiteSpace(icao) ? null : icao.Trim().ToUpperInvariant();
        regionId = string.IsNullOrWhiteSpace(regionId) ? null : regionId.Trim();
        int size = Size(limit ?? _options.PublicFeedSize);
        DateTime now = _time.GetUtcNow().UtcDateTime;
        var key = (regionId, icao, size);
        // Only requests without a cursor use the cache. An entry younger than PublicCacheSeconds
        // is returned as is, and an older one is overwritten below.
        if (before is null && _publicPages.TryGetValue(key, out (DateTime At, IReadOnlyList<NewsItem> Page) got) && (now - got.At).TotalSeconds < _options.PublicCacheSeconds) return got.Page;
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        // The named "Company" query filter is switched off, so this Where alone keeps company rows
        // out.
        IQueryable<NewsItem> q = db.NewsItems.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(n => n.Scope != NewsScope.Company);
        if (regionId is not null) q = q.Where(n => n.RegionId == regionId);
        if (icao is not null) q = q.Where(n => n.Icao == icao); else q = q.Where(n => !n.Kind.EndsWith(".detail"));   // detail lines belong to a stop's own page; an unfiltered ticker would be full of them
        if (before is { } b) q = q.Where(n => n.Id < b);
        NewsMixOptions mix = _options.Mix;
        bool mixed = mix.Enabled && icao is null;                        // a stop's page is read as it was written
        List<NewsItem> rows = await q.OrderByDescending(n => n.Id).Take(mixed ? size * Math.Max(1, mix.ScanFactor) : size).ToListAsync(ct);
        // No line is treated as the caller's own, since the public feed has no charter.
        IReadOnlyList<NewsItem> page = mixed ? NewsMix.Select(rows, size, n => n.Kind, _ => false, mix) : rows;
        // Cursor pages are never stored, so paging deeper always reads the database.
        if (before is null) { if (_publicPages.Count >= MaxCachedPages) _publicPages.Clear(); _publicPages[key] = (now, page); }
        return page;
    }

    /// <summary>
    /// Keeps every page between 1 and 100 rows: 0 becomes 1, 500 becomes 100 and 30 stays 30.
    /// </summary>
    private int Size(int limit) => Math.Clamp(limit, 1, 100);

    /// <summary>What a charter's own place is worth as the feed reads it: its home base, its FBOs, the current airport of each of its jets, named after the jet, and the stops of its open trips; and, because a stake is not held only at an airport, the region each of those places is in, so the charter's own countryside brings up what is happening there instead of only what is at the door.</summary>
    private async Task<Stake> StakeAsync(SaveDbContext db, CancellationToken ct)
    {
        // Airport keys are compared ignoring case; region ids are compared exactly.
        var stake = new Stake(new(StringComparer.OrdinalIgnoreCase), new(StringComparer.Ordinal));
        async Task Named(string? icao, string here, string near)
        {
            // A blank place, such as a jet with no location, adds nothing.
            if (string.IsNullOrWhiteSpace(icao)) return;
            icao = icao.Trim().ToUpperInvariant();
            // TryAdd keeps the first label, so the call order below sets precedence at a shared
            // airport or region: base, then FBO, then jet, then trip.
            stake.Airports.TryAdd(icao, here);
            // A place whose region lookup returns null adds only its airport.
            if (await _board.RegionIdAsync(icao, ct) is { } region) stake.Regions.TryAdd(region, near);
        }
        // Without a company scope the stake stays empty, so no line gets a label.
        if (db.ScopeCompanyId is not Guid cid) return stake;
        await Named((await db.Companies.AsNoTracking().Where(c => c.Id == cid).Select(c => new { c.HomeBaseIcao }).FirstOrDefaultAsync(ct))?.HomeBaseIcao, "Your base", "Near your base");
        foreach (string icao in await db.OwnedFbos.AsNoTracking().Where(f => f.SoldUtc == null).Select(f => f.AirportIcao).ToListAsync(ct)) await Named(icao, "Your FBO", "Near your FBO");
        foreach (var a in await db.Aircraft.AsNoTracking().Where(a => a.CompanyId == cid).Select(a => new { a.Registration, a.LocationIcao }).ToListAsync(ct)) await Named(a.LocationIcao, $"{a.Registration} is here", $"Near {a.Registration}");
        // A charter's open trips are its place too: one waiting at a field and one in the air. Both ends of each leg count.
        IQueryable<Guid> trips = db.Trips.Where(t => t.CompanyId == cid && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)).Select(t => t.Id);
        foreach (var fly in await db.TripLegs.AsNoTracking().Where(l => trips.Contains(l.TripId)).Select(l => new { l.FromIcao, l.ToIcao }).ToListAsync(ct)) { await Named(fly.FromIcao, "Your trip", "Near your trip"); await Named(fly.ToIcao, "Your trip", "Near your trip"); }
        return stake;
    }

    private sealed record Stake(Dictionary<string, string> Airports, Dictionary<string, string> Regions);

    private static NewsLine Line(NewsItem n, Stake stake)
    {
        // World and company rows never get a label. For any other scope the airport label wins
        // over the region label. For example, a row at the home base reads "Your base", and one
        // elsewhere in the base's region reads "Near your base".
        string? there = n.Scope is NewsScope.World or NewsScope.Company ? null
            : n.Icao != null && stake.Airports.TryGetValue(n.Icao, out string? a) ? a
            : n.RegionId != null && stake.Regions.TryGetValue(n.RegionId, out string? r) ? r : null;
        // The last flag is true only for company rows, which the feed's mix test counts as the
        // charter's own.
        return new NewsLine(n.Id, n.AtUtc, n.Kind, n.Scope, n.RegionId, n.Icao, n.Headline, n.Detail, n.Tone, n.UntilUtc, n.Weight, there, n.Scope == NewsScope.Company);
    }
}
