/*
 * Picks the list of names a charter client's name is drawn from, and holds the word tables that
 * client and company names are built from. PoolFor returns the generic Default pool when no
 * regional pools exist. Otherwise it may roll for a foreign client, who draws from a random
 * regional pool. Failing that, it matches the client's ICAO code against the region prefixes and
 * draws one of that region's listed pools. The Random is consumed only on the paths that need it,
 * so the same seed and inputs replay the same choice.
 */
namespace BelveRo.Core.Charters;

/// <summary>
/// The word lists client names mint from: first and last names for individuals, and prefix/suffix word tables
/// — cut and matched by the client's industry — for companies.
/// </summary>
/// <remarks>
/// Loaded from CSV so a club can swap in its own theme, a gag world, anything. Null on <see cref="ClientDirectory"/>
/// means the built-in generic pools; these tables cover names only — industries, departments, titles and email
/// domains stay as the engine's, since those don't vary enough between themes to be worth configuring away.
/// </remarks>
/// <param name="FirstNames">First names, every one (each weighted like a common one). Empty falls back to the generic list.</param>
/// <param name="LastNames">Surnames, every one. Empty falls back to the generic list.</param>
/// <param name="CompanyPrefixes">Stems a company name can open with ("Aero", "Global", "Pinnacle", ...).</param>
/// <param name="CompanySuffixes">Generic closers a company name can end with ("Aviation", "Partners", "Group", ...).</param>
/// <param name="IndustrySuffixes">
/// Extra closers for a company whose key is in the map — racing teams close with "Racing"/"Development" where a
/// brokerage closes with "Capital". Keys are <see cref="AircraftIndustry.Keys"/>; an industry with no entry just
/// uses the generic suffixes.
/// </param>
/// <param name="CompanyPatterns">
/// The system's shapes for a company name, joined word-by-word (adjacent words run together — "Pinnacle" +
/// "Capital" reads as one). Placeholders: <c>{prefix}</c> (stem, title-cased), <c>{prefixword}</c> (the same
/// stem, lowercased), <c>{surname}</c> (name), <c>{locality}</c> (the end of the family's base),
/// <c>{industry*}</c> (the key's suffixes — see <see cref="AircraftIndustry"/>), <c>{suffix*}</c> (the closers
/// list). Empty falls back to the generic shapes.
/// </param>
/// <param name="FamilyPatterns">
/// The system's shapes for a family's own company name — every brother, cousin and in-law shares one of these, so
/// an all-family owner trades as its entrant. <c>{base}</c> the family's name, <c>{suffix}</c> the one company
/// word the family uses, <c>{surname}</c> a known member.
/// </param>
/// <param name="Regional">
/// Name pools keyed by region, each reached through <see cref="RegionPrefixes"/>. Every region supplies its own
/// first and last names — nothing borrowed. Empty keeps the one pool everywhere (the club's world).
/// </param>
/// <param name="RegionPrefixes">
/// ICAO prefixes (<c>"K"</c> for the US, <c>"CY"</c> for Canada, <c>"ES"</c> for Sweden), each with the
/// <see cref="Regional"/> keys whose names are spoken there.
/// </param>
public sealed record ClientNamePools(
    IReadOnlyList<string> FirstNames,
    IReadOnlyList<string> LastNames,
    IReadOnlyList<string> CompanyPrefixes,
    IReadOnlyList<string> CompanySuffixes,
    IReadOnlyDictionary<string, IReadOnlyList<string>>? IndustrySuffixes = null,
    IReadOnlyList<string>? CompanyPatterns = null,
    IReadOnlyList<string>? FamilyPatterns = null,
    IReadOnlyDictionary<string, NamePool>? Regional = null,
    IReadOnlyList<(string Prefix, IReadOnlyList<string> Localities)>? RegionPrefixes = null)
{
    /// <summary>The world's first and last names — <see cref="PoolFor"/>'s fallback, and what a job with no region gets.</summary>
    public NamePool Default => new(FirstNames, LastNames);

    /// <summary>
    /// The pool a client at <paramref name="icao"/> draws from — a <see cref="Regional"/> one named by the
    /// <see cref="RegionPrefixes"/> entry whose prefix (longest wins — <c>"ES"</c> reads before <c>"E"</c>) starts
    /// the ICAO, else <see cref="Default"/>. With nothing registered, every client is drawn from the one pool.
    /// </summary>
    /// <param name="icao">An airport code the client flies from — a base, or a job's origin.</param>
    /// <param name="random">Whose world this is — draws are replayable.</param>
    /// <param name="foreignPercent">The chance, in percent, this client draws from a random regional pool instead.</param>
    public NamePool PoolFor(string icao, Random random, double foreignPercent = 0)
    {
        // Returns before any draw from random, so a world without regional pools leaves the Random
        // sequence untouched; an empty map behaves exactly like null.
        if (Regional is null || Regional.Count == 0) return Default;

        // A foreign client draws from a random regional pool — that country's names whole, nothing borrowed; a pool
        // with no names falls back to the world's. How often this happens is the caller's dial.
        if (foreignPercent > 0 && random.NextDouble() * 100 < foreignPercent)
            return Regional.Values.ElementAt(random.Next(Regional.Count)) is { First.Count: > 0, Last.Count: > 0 } foreign
                ? foreign
                : Default;

        // Only the longest matching prefix is used. With "E" and "ES" registered, "ESSA" picks
        // "ES", and the match ignores case. If that entry has no localities, the shorter "E" is
        // not tried and the client gets Default. When a prefix lists several localities, each
        // client draws one of them at random. A locality key missing from Regional, or a pool with
        // no first or last names, also falls back to Default. If RegionPrefixes is null, the
        // null-conditional yields null, the pattern fails and the method falls through.
        if (RegionPrefixes?.Where(r => icao.StartsWith(r.Prefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(r => r.Prefix.Length).FirstOrDefault() is { Localities.Count: > 0 } region
         && Regional.TryGetValue(region.Localities[random.Next(region.Localities.Count)], out var named)
         && named.First.Count > 0 && named.Last.Count > 0)
            return named;

        // Reached when no prefix matches, the matched region has no usable pool, or the ICAO is
        // from an unregistered area.
        return Default;
    }
}

/// <summary>The words a person's name is minted from — a culture's first names, and surnames of its own.</summary>
/// <param name="First">Whole first-name entries; a first name that is itself two words is two entries.</param>
/// <param name="Last">Whole surnames — the naming patterns own every space the word itself doesn't.</param>
public sealed record NamePool(IReadOnlyList<string> First, IReadOnlyList<string> Last);
