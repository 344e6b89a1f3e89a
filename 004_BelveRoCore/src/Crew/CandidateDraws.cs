/*
 * Sets how many recruitment candidates a region draw aims for and picks the type ratings those
 * candidates hold. TypeRatings draws only from the Random it is given and walks the region weights
 * in ordinal key order, so the same seed gives the same list.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Crew;

/// <summary>Candidate draws for a trip's recruitment.</summary>
public static class CandidateDraws
{
    /// <summary>
    /// Candidates a draw looks for in a region of the given size: the
    /// configured count, never negative, else the default per region.
    /// </summary>
    public static int Target(RegionSize size, CrewOptions o) =>
        o.Search.CandidatesBySize.TryGetValue(size.ToString(), out var n) ? Math.Max(0, n) :
            o.CandidatesPerRegion;

    /// <summary>
    /// Up to <paramref name="count"/> distinct type codes. With
    /// <paramref name="regionPercent"/> chance a pick is weighted by the
    /// region weights; otherwise it comes evenly from all codes.
    /// </summary>
    public static IReadOnlyList<string> TypeRatings(Random random, int count,
        IReadOnlyList<string> allCodes, IReadOnlyDictionary<string, int> regionWeights, double regionPercent)
    {
        var picked = new List<string>();

        // Only weighted rows, in a fixed order so a seeded draw repeats.
        var regions = regionWeights.Where(w => w.Value > 0).OrderBy(w => w.Key, StringComparer.Ordinal).ToList();

        // The attempt cap of count × 20 stops the loop when duplicates keep coming; for count 3
        // that is at most 60 attempts, so the result may hold fewer codes than asked.
        for (var attempt = 0; picked.Count < count && attempt < count * 20; attempt++)
        {
            string? code = null;
            if (regions.Count > 0 && random.NextDouble() * 100 < regionPercent)
            {
                // Roulette pick: with weights A = 5 and B = 15 (sum 20) and a spin of 12,
                // subtracting 5 leaves 7, which is not below zero; subtracting 15 goes below zero,
                // so B is chosen.
                var spin = random.NextDouble() * regions.Sum(w => w.Value);
                foreach (var (name, w) in regions)
                    if ((spin -= w) < 0) { code = name; break; }
                // If rounding lets the spin survive every subtraction, the last key is used.
                code ??= regions[^1].Key;
            }
            else if (allCodes.Count > 0) code = allCodes[random.Next(allCodes.Count)];
            // Duplicates are dropped but still use up an attempt.
            if (code is not null && !picked.Contains(code)) picked.Add(code);
        }
        return picked;
    }
}
