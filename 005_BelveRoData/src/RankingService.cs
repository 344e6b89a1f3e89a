/*
 * Builds ranking tables from a save database and a charter board. RankedAsync produces a ranked
 * table that every read shares; TableForAsync cuts the top rows from it plus the viewer's own row,
 * and AroundAsync cuts the viewer's neighbours, the next airline to pass, and a fleet-size peer
 * bracket. Every read that needs a company opens a short-lived context from _saveFactory.
 * Catchphrases come from one LooksAsync call for the non-NPC rows, which are then copied with
 * `with`. SetPublicAsync flips the hidden flag and empties _kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Rankings;

namespace BelveRo.Data;

public sealed partial class RankingService : IRankingService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly CharterBoardService _board;
    private readonly RankingOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<RankingService> _logger;
    private readonly Core.Operators.OperatorOptions? _operators;
    /// <summary>
    /// Stores a ranked table and the time it was built, keyed by measure, period, region key and
    /// the players-only flag.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<(RankingMeasure Measure, RankingPeriod Period, string RegionKey, bool Players), (DateTime At, Ranked Table)> _kept = new();

    /// <summary>
    /// AroundAsync returns this label when NPC figures for all-time revenue or loads cover only a
    /// recent window.
    /// </summary>
    internal const string NpcPeriod = "last 30 days";

    /// <summary>
    /// Fleet sizes with the time they were read; companies are keyed by Guid and NPC operators by
    /// name.
    /// </summary>
    private (DateTime At, Dictionary<Guid, int> Companies, Dictionary<string, int> Npcs)? _sizes;

    public RankingService(
        IDbContextFactory<SaveDbContext> saveFactory,
        CharterBoardService board,
        RankingOptions options,
        TimeProvider time,
        ILogger<RankingService> logger,
        Core.Operators.OperatorOptions? operators = null)
    {
        _saveFactory = saveFactory;
        _board = board;
        _options = options;
        _time = time;
        _logger = logger;
        _operators = operators;
    }

    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// True only when operator options were supplied and enabled; a null _operators gives false.
    /// </summary>
    internal bool NpcsFromBooks => _operators is { Enabled: true };

    internal Guid NpcRowId(Guid id, string name)
    {
        // When NPCs come from operator books, the row keeps the given id; otherwise the id is
        // derived from the name through NpcId.
        return NpcsFromBooks ? id : NpcId(name);
    }

    private string ExplanationFor(RankingMeasure measure, RankingPeriod period)
    {
        var text = RankingRules.Explanation(measure, _options);
        // The text changes only when NPC operators come from books, NPCs are included, and the
        // measure is all-time revenue or most loads.
        if (!NpcsFromBooks || !_options.IncludeNpcs || measure is not (RankingMeasure.Revenue or RankingMeasure.HoursFlown))
        {
            return text;
        }

        text = text.Replace(" NPC operators by the jobs they booked.", "", StringComparison.Ordinal);
        // For example, AllTime gets the sentence about the last 30 days, and any other period gets
        // the note that NPCs appear only in this month's table.
        return period != RankingPeriod.AllTime
            ? text + " NPC operators only in this month's table."
            : text + " NPC operators: their last 30 days.";
    }

    public async Task<RankingTable> TableAsync(
        RankingMeasure measure, RankingPeriod period, string? regionId, bool playersOnly,
        CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Uses the scoped company; without one, a viewer is picked only when exactly one company
        // exists (Take(2) matching one element), so with two or more there is no own row.
        Guid? viewer = db.ScopeCompanyId ?? (await db.Companies.OrderBy(c => c.Id).Select(c => c.Id).Take(2).ToListAsync(ct) is [var single] ? single : null);
        return await TableForAsync(measure, period, regionId, playersOnly, viewer, ct);
    }

    public Task<RankingTable> PublicTableAsync(
        RankingMeasure measure, RankingPeriod period, string? regionId, bool playersOnly,
        CancellationToken ct = default)
        => TableForAsync(measure, period, regionId, playersOnly, null, ct);

    public async Task<RankingRegion?> HomeRegionAsync(CancellationToken ct = default)
    {
        string? home;
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            // The context is disposed before the board calls, so no database connection is held
            // during them.
            var company = await db.Companies.SingleOrDefaultAsync(ct);
            home = company?.HomeBaseIcao;
        }
        string? id;
        // Gives null when there is no company, no home base, no region for that base, or a region
        // id missing from the board's region list.
        return home is null || (id = await _board.RegionIdAsync(home, ct)) is null ? null :
            (await _board.RegionsAsync(ct)).FirstOrDefault(r => r.Id == id) is { } region ? new RankingRegion(region.Id, region.Name) : null;
    }

    public async Task<bool> IsPublicAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // True when there is no company or its RankingsHidden flag is not set.
        return await db.Companies.SingleOrDefaultAsync(ct) is not { RankingsHidden: true };
    }

    public async Task SetPublicAsync(bool shown, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Acts only when the stored flag differs from the request, because RankingsHidden == shown
        // means the state must flip; otherwise nothing is saved or logged.
        if (await db.Companies.SingleOrDefaultAsync(ct) is { } company && company.RankingsHidden == shown)
        {
            company.RankingsHidden = !shown;
            await db.SaveChangesAsync(ct);
            // Empties the _kept cache of ranked tables, so none built before the change is reused.
            _kept.Clear();
            _logger.LogInformation("Rankings: {Company} {Shown}", company.Name, shown ? "stands in the public tables" : "is kept out of the public tables");
        }
    }

    private async Task<RankingTable> TableForAsync(
        RankingMeasure measure, RankingPeriod period, string? regionId, bool playersOnly,
        Guid? viewer, CancellationToken ct)
    {
        // Blank or whitespace regions become null and others are trimmed, so " eu " and "eu" ask
        // for the same table.
        regionId = string.IsNullOrWhiteSpace(regionId) ? null : regionId.Trim();
        var title = RankingRules.Title(measure);
        var explanation = ExplanationFor(measure, period);
        // When rankings are disabled, returns an empty table with a notice without touching the
        // database or the board.
        if (!_options.Enabled)
        {
            return new RankingTable(measure, period, regionId, title, "The rankings are off on this server.", [], null, 0, Now);
        }

        var table = await RankedAsync(measure, period, regionId, playersOnly, ct);
        var names = (await _board.RegionsAsync(ct))
            .ToDictionary(r => r.Id, r => r.Name, StringComparer.Ordinal);
        RankingRow Row((int Position, RankingCandidate Candidate) entry, bool own = false) => new(
            entry.Position, entry.Candidate.Id, entry.Candidate.Name, entry.Candidate.Code, entry.Candidate.IsNpc,
            entry.Candidate.Value, RankingRules.ValueText(measure, entry.Candidate.Value), entry.Candidate.Detail,
            entry.Candidate.RegionId ?? "", entry.Candidate.RegionId is not null && names.TryGetValue(entry.Candidate.RegionId, out var name) ? name : "",
            own, entry.Candidate.Hidden);

        // At least one top row is shown even if Top is zero or negative.
        var top = table.Rows.Take(Math.Max(1, _options.Top)).Select(e => Row(e)).ToList();
        RankingRow? own = null;
        // An own row is added only when the viewer is outside the top rows yet present among all
        // candidates.
        if (viewer is { } me && top.All(r => r.Id != me) && table.All.FirstOrDefault(c => c.Id == me) is { } mine)
        {
            // A hidden company's position is worked out with RankingRules.RankOf against the
            // ranked rows; otherwise its numbered position is taken.
            var position = mine.Hidden ? RankingRules.RankOf(mine, table.Rows, measure) : table.Rows.First(e => e.Candidate.Id == me).Rank;
            own = Row((position, mine), own: true);
        }

        // Catchphrases are fetched in one call for player rows only; NPC rows keep none.
        var looks = await LooksAsync(top.Concat(own is null ? [] : [own]).Where(r => !r.IsNpc).Select(r => r.Id), ct);

        return new RankingTable(measure, period, regionId, title, explanation,
            top.Select(r => r with { Look = looks.GetValueOrDefault(r.Id) }).ToList(),
            own is null ? null : own with { Look = looks.GetValueOrDefault(own.Id) }, table.Rows.Count, table.ComputedUtc);
    }

    public async Task<RankingAround> AroundAsync(
        RankingMeasure measure, RankingPeriod period, string? regionId, bool playersOnly,
        CancellationToken ct = default)
    {
        regionId = string.IsNullOrWhiteSpace(regionId) ? null : regionId.Trim();
        var explanation = ExplanationFor(measure, period);
        if (!_options.Enabled)
        {
            return new RankingAround(measure, period, regionId, "The rankings are off on this server.", [], null, null, 0, false, "", [], 0, Now, null);
        }

        Guid? me;
        Company? viewer;
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            me = db.ScopeCompanyId ?? (await db.Companies.OrderBy(c => c.Id).Select(c => c.Id).Take(2).ToListAsync(ct) is [var single] ? single : null);
            // The named "Company" query filter is ignored so the viewer loads regardless of that
            // filter, read without tracking.
            viewer = me is { } id
                ? await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct)
                : null;
        }

        var table = await RankedAsync(measure, period, regionId, playersOnly, ct);
        var names = (await _board.RegionsAsync(ct))
            .ToDictionary(r => r.Id, r => r.Name, StringComparer.Ordinal);
        var mine = viewer is null ? null : table.All.FirstOrDefault(c => c.Id == viewer.Id);
        var entered = mine is not null;
        // A viewer missing from a revenue or loads table gets a placeholder with metric 0 and its
        // home region, while entered stays false.
        if (mine is null && viewer is not null && measure is RankingMeasure.Revenue or RankingMeasure.HoursFlown)
        {
            mine = new RankingCandidate(viewer.Id, viewer.Name, viewer.AirlineCode, false, 0, "not in the table yet", await _board.RegionIdAsync(viewer.HomeBaseIcao, ct), viewer.RankingsHidden);
        }

        var hidden = mine?.Hidden ?? false;

        // The viewer is removed and the rest renumbered; at is the index where the viewer slots in
        // by RankOf, or the end when there is no viewer.
        var others = table.All.Where(c => c.Id != mine?.Id).ToList();
        var all = Numbered(others, measure);
        var rank = mine is null ? 0 : RankingRules.RankOf(mine, all, measure);
        var at = mine is null ? all.Count : all.Count(e => e.Position < rank);

        RankingRow Row((int Position, RankingCandidate Candidate) entry) => new(
            entry.Position, entry.Candidate.Id, entry.Candidate.Name, entry.Candidate.Code, entry.Candidate.IsNpc,
            entry.Candidate.Value, RankingRules.ValueText(measure, entry.Candidate.Value), entry.Candidate.Detail,
            entry.Candidate.RegionId ?? "", entry.Candidate.RegionId is not null && names.TryGetValue(entry.Candidate.RegionId, out var name) ? name : "",
            entry.Candidate.Id == mine?.Id, entry.Candidate.Hidden);

        // Without a viewer, no rows are taken below the slot.
        var near = RankingRules.Around(all, at, _options.AroundAbove, mine is null ? 0 : _options.AroundBelow).Select(Row).ToList();

        (int Position, RankingCandidate Candidate)? toPass = null;
        // Scans upward for the nearest entry with a strictly smaller position than the viewer's, so
        // that ties are skipped: with positions [1,2,2,4] and the viewer tied at 2, at=1 and index 0
        // (1) becomes toPass.
        var firstAhead = mine is null ? int.MaxValue : rank;
        for (var i = Math.Min(at, all.Count) - 1; i >= 0; i--)
        {
            if (all[i].Position < firstAhead) { toPass = all[i]; break; }
        }

        // The bracket of your own size band
        var (companySizes, npcSizes) = await GetAsync(ct);
        // The band comes from the viewer's fleet size, counting 0 when there is no viewer or no
        // recorded size.
        var band = RankingRules.SizeBand(viewer is { } ? companySizes.GetValueOrDefault(viewer.Id) : 0, _options.SizeBands);
        // NPC sizes are looked up by name and company sizes by id; a missing entry counts as 0.
        var peers = Numbered(others.Where(c => (c.IsNpc ? npcSizes.GetValueOrDefault(c.Name) : companySizes.GetValueOrDefault(c.Id)) is var n && n >= band.Low && n <= (band.High ?? int.MaxValue)), measure);
        var peerRank = mine is null ? 0 : RankingRules.RankOf(mine, peers, measure);
        var end = mine is null ? peers.Count : peers.Count(e => e.Position < peerRank);
        // A negative PeersAround is clamped to 0, and the same count is used above and below.
        var around = Math.Max(0, _options.PeersAround);
        var peerRows = RankingRules.Around(peers, end, around, mine is null ? 0 : around).Select(Row).ToList();

        var you = mine is null ? null : Row((rank, mine));
        var pass = toPass is { } p ? Row(p) : null;
        // OfType drops the null you and pass entries before their ids are collected.
        var looks = await LooksAsync(near.Concat(peerRows).Append(you).Append(pass).OfType<RankingRow>().Where(r => !r.IsNpc).Select(r => r.Id), ct);

        // The NPC period label is set only when book-based NPCs are on, the period is AllTime, and
        // the measure is all-time revenue or loads.
        return new RankingAround(
            measure, period, regionId, explanation,
            near.Select(r => r with { Look = looks.GetValueOrDefault(r.Id) }).ToList(),
            you is null ? null : you with { Look = looks.GetValueOrDefault(you.Id) },
            pass is null ? null : pass with { Look = looks.GetValueOrDefault(pass.Id) },
            table.Rows.Count, entered,
            RankingRules.SizeTitle(band),
            peerRows.Select(r => r with { Look = looks.GetValueOrDefault(r.Id) }).ToList(),
            peers.Count, table.ComputedUtc,
            NpcsFromBooks && period == RankingPeriod.AllTime && measure is RankingMeasure.Revenue or RankingMeasure.HoursFlown
                ? NpcPeriod : null);
    }

    /// <summary>The candidates ranked afresh on the measure, each with its place.</summary>
    private static List<(int Position, RankingCandidate Candidate)> Numbered(IEnumerable<RankingCandidate> candidates, RankingMeasure measure)
        => [.. RankingRules.Rank(candidates, measure)];
}
