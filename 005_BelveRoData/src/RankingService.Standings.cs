/*
 * Builds ranking boards on demand from the save: StandingsAsync and PlaceAsync each get a ranked
 * result from RankedAsync, which holds the numbered rows and every candidate. Standings ranks all
 * candidates again, with none hidden, when a player company is hidden. Place finds one company's
 * row and reports its rank, the board size and its value text. LooksAsync reads company records by
 * id for display.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Rankings;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// Computes the rankings at request time, from the save itself, and never writes them down.
/// </summary>
public sealed partial class RankingService : IRankingService
{
    /// <summary>
    /// The slow board: what <i>anyone</i> would see, not what you would.
    /// </summary>
    internal async Task<IReadOnlyList<(int Rank, RankingCandidate Candidate)>> StandingsAsync(
        RankingMeasure measure, RankingPeriod period, CancellationToken ct = default)
    {
        // When rankings are off, the board is empty rather than null.
        if (!_options.Enabled) return Array.Empty<(int, RankingCandidate)>();

        var ranked = await RankedAsync(measure, period, null, playersOnly: false, ct);
        // Only hidden companies that are not NPCs trigger the second ranking; hidden NPCs leave
        // the first rows as they are.
        if (ranked.All.Where(c => c.Hidden && !c.IsNpc).ToList().Count == 0)
            return ranked.Rows;

        // A player company is hidden, so the board is ranked again with nothing hidden.
        var unrivalled = ranked.All.Select(c => c with { Hidden = false }).ToList();

        // Ranks the unhidden copies; the ranked result itself is left unchanged.
        return RankingRules.Rank(unrivalled, measure);
    }

    /// <summary>
    /// Where one company sits on the board for a measure and period, optionally cut to one region.
    /// </summary>
    internal async Task<(int Rank, int Total, string ValueText)?> PlaceAsync(
        RankingMeasure measure, RankingPeriod period, string regionId, Guid id, CancellationToken ct)
    {
        if (!_options.Enabled) return null;

        var ranked = await RankedAsync(
            measure, period, string.IsNullOrWhiteSpace(regionId) ? null : regionId,
            playersOnly: false, ct);

        // If the id is absent, FirstOrDefault yields the default tuple (0, null), so row is null
        // and the method returns null.
        var (rank, row) = ranked.Rows.FirstOrDefault(r => r.Candidate.Id == id);
        // Total counts the rows on this board, after any region cut.
        return row == null ? null
            : (rank, ranked.Rows.Count, RankingRules.ValueText(measure, row.Value));
    }

    /// <summary>Every company's mark as the rankings draw it, read whole from the save the board was ranked on.</summary>
    private async Task<Dictionary<Guid, CompanyLook>> LooksAsync(IEnumerable<Guid> ids, CancellationToken ct)
    {
        var wanted = ids.Distinct().ToList();
        // An empty id list returns an empty dictionary without opening a database context.
        if (wanted.Count == 0) return [];

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Skips the query filter named "Company" and reads without tracking.
        var companies = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(c => wanted.Contains(c.Id)).ToListAsync(ct);

        return companies.ToDictionary(c => c.Id, CompanyLooks.Of);
    }

    /// <summary>
    /// MD5 gives 16 bytes, which become a Guid, so the same name always maps to the same id.
    /// </summary>
    internal static Guid NpcId(string name) => new(System.Security.Cryptography.MD5.HashData(
        System.Text.Encoding.UTF8.GetBytes($"npc:{name}")));

    /// <summary>
    /// Count(1, "flight") gives "1 flight"; Count(1200, "flight") gives "1,200 flights". A many
    /// argument replaces the added "s".
    /// </summary>
    private static string Count(int n, string one, string? many = null)
        => string.Create(Text, $"{n:N0} {(n == 1 ? one : many ?? one + "s")}");

    private static readonly CultureInfo Text = CultureInfo.InvariantCulture;

    private sealed record Ranked(
        IReadOnlyList<(int Rank, RankingCandidate Candidate)> Rows,
        IReadOnlyList<RankingCandidate> All,
        DateTime ComputedUtc);
}
