/*
 * Ranks airlines on one measure for a period, optional region and group, caching each result under
 * that exact query until a deadline and clearing expired entries whenever a ranking is rebuilt.
 * The profile lookup resolves a normalized airline code to the oldest live, non-sandbox company
 * and loads its owned fleet. It then finds the company's row in the ranking for every measure and
 * scope, so profiles reuse the cached rankings instead of rebuilding them.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.Rankings;

namespace BelveRo.Data;

/// <summary>
/// <see cref="IRankingService"/> over the company store: the raw candidates are gathered and
/// <see cref="RankingRules"/> orders them, with each result kept for a few minutes per query.
/// </summary>
public sealed partial class RankingService : IRankingService
{
    /// <summary>Ranks one measure over <paramref name="playersOnly"/>'s kind of airline, optionally scoped to a region.</summary>
    private async Task<Ranked> RankedAsync(RankingMeasure measure, RankingPeriod period, string? regionId,
        bool playersOnly, CancellationToken ct = default)
    {
        // An unknown region scope names no airlines at all.
        if (regionId is not null && _board.Regions().All(r => r.Id != regionId))
        {
            // This empty result is returned without being cached.
            return new Ranked(Array.Empty<(int, RankingCandidate)>(), Array.Empty<RankingCandidate>(), Now);
        }

        var key = (measure, period, regionId, playersOnly);
        // A cached entry counts only while its deadline is still after Now; an expired one is
        // rebuilt and overwritten below.
        if (_kept.TryGetValue(key, out var got) && got.Item1 > Now) return got.Item2;

        var candidates = await MeasureAsync(period, measure, regionId, playersOnly, ct);
        // The cache lifetime has a floor of half a minute, so a CacheMinutes of 0 or less still
        // keeps results for 30 seconds.
        got = (Now.AddMinutes(Math.Max(0.5, _options.CacheMinutes)),
            new Ranked(RankingRules.Rank(candidates, measure), candidates, Now));

        // Drop any fully-elapsed cache slice in one pass: the cache stays bounded at the set of keys a
        // host is still serving across periods and regions, instead of growing by one stale entry per (measure,
        // period, region, group) tuple forever and keeping superseded metrics resident on a long-running host.
        foreach (var (cachedKey, (deadline, _)) in _kept)
        {
            if (deadline <= Now) _kept.TryRemove(cachedKey, out _);
        }

        _kept[key] = got;
        return got.Item2;
    }

    /// <summary>One company's public profile, found by its current airline code: its rank on every
    /// measure for the current and all-time periods (plus its home region when known), its fleet,
    /// its reputations and its cosmetic look. Null when rankings are off, the code is empty or too long,
    /// no company holds the code, or the company hides its rankings (<c>RankingsHidden</c>).</summary>
    public async Task<CompanyProfile?> ProfileAsync(string code, CancellationToken ct = default)
    {
        // For example, " ab1 " becomes "AB1", and a null code becomes empty and is rejected on the
        // next line.
        code = (code ?? "").Trim().ToUpperInvariant();
        if (!_options.Enabled || code.Length is > 8 or 0) return null;

        Company? company;
        List<AircraftType> fleet;
        {
            // The context lives only inside this block and is disposed before the region lookups
            // and ranking calls below.
            await using var db = await _saveFactory.CreateDbContextAsync(ct);
            // The named "Company" filter is lifted so any company can be found, but sandbox and
            // deleted ones are still excluded; if several share the code, the earliest created
            // wins.
            company = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(c => c.AirlineCode == code && !c.IsSandbox && c.DeletedUtc == null)
                .OrderBy(c => c.CreatedUtc)
                .FirstOrDefaultAsync(ct);
            if (company is null || company.RankingsHidden) return null;

            var id = company.Id;
            // Aircraft rented from another aircraft are left out, so only the company's own fleet
            // is summarized.
            fleet = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(a => a.CompanyId == id && a.RentedFromAircraftId == null)
                .Select(a => a.Type)
                .ToListAsync(ct);
        }

        var regionId = await _board.RegionIdAsync(company.HomeBaseIcao, ct);
        var regionName = regionId is null
            ? null
            : (await _board.RegionsAsync(ct)).FirstOrDefault(r => r.Id == regionId)?.Name;

        // Null types are dropped. Types are grouped by JetCardName and each line shows the first
        // type's name and ICAO, so three of one card and one of another give counts 3 then 1, with
        // ties ordered by model name.
        var lines = fleet.OfType<AircraftType>()
                .GroupBy(t => t.JetCardName)
                .Select(g => new ProfileFleetLine(g.First().DisplayName, g.First().Icao, g.Count()))
                .OrderByDescending(l => l.Count)
                .ThenBy(l => l.Model, StringComparer.Ordinal)
                .ToList();

        var ranks = new List<ProfileRank>();
        var scopes = new List<(RankingPeriod Period, string? RegionId)>
        {
            (RankingPeriod.ThisMonth, null),
            (RankingPeriod.AllTime, null)
        };
        if (regionId is not null)
        {
            // When the home region is known, each measure lists its regional monthly rank first,
            // then the monthly and all-time ranks.
            scopes.Insert(0, (RankingPeriod.ThisMonth, regionId));
        }
        foreach (var measure in Enum.GetValues<RankingMeasure>())
        {
            foreach (var (period, region) in scopes)
            {
                var lb = await RankedAsync(measure, period, region, playersOnly: false, ct);
                // A company missing from a board gets the default tuple with a null candidate and
                // no rank for that scope; the rank's total is the board's row count.
                var (rank, candidate) = lb.Rows.FirstOrDefault(r => r.Candidate.Id == company.Id);
                if (candidate is not null)
                    ranks.Add(new ProfileRank(measure, period, region, rank, lb.Rows.Count, RankingRules.ValueText(measure, candidate.Value)));
            }
        }

        return new CompanyProfile(
            company.Id,
            company.Name,
            code,
            company.TelephonyCallsign,
            company.HomeBaseIcao,
            regionId,
            regionName,
            company.CreatedUtc,
            lines,
            company.ReputationCorporate,
            company.ReputationSports,
            company.ReputationMedical,
            company.ReputationVip,
            ranks,
            CompanyLooks.Of(company));
    }
}
