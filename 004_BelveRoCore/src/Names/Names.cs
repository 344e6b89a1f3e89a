/*
 * Builds a name book from two JSON texts: the naming styles, the cultures with their word lists,
 * the place-to-culture mixes, the ICAO prefixes and the reserved and blocked keys. It also turns
 * names into comparable keys. Parse reads the styles first, then the cultures, borrowing regional
 * pools where a culture's own lists are empty, and adds the "us" culture if the data lacks it.
 * MixFor then resolves a place by region, then country, then ICAO prefix, then the fallback, and
 * Culture and StyleOf fall back in the same way. NameKeys.Words folds a name to ASCII and splits
 * it into words, and the reserved, blocked and stop-word entries go through these same functions
 * so that lookups compare like with like.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace BelveRo.Core.Names;

/// <summary>
/// The shared, data-driven name book: the cultures the clients draw from and
/// how each country and region mixes them. Every value is per-instance and
/// caller-owned — no global state, so any number of instances build
/// independently and two concurrent builds give the same answer as two
/// sequential ones.
/// </summary>
public sealed class NameBook
{
    /// <summary>Used where nothing better is known.</summary>
    public const string Fallback = "us";

    public required IReadOnlyDictionary<string, NameCulture> Cultures { get; init; }

    public required IReadOnlyDictionary<string, OperatorStyle> Styles { get; init; }

    /// <summary>country code → culture mix (the weight is how often it turns up).</summary>
    public required IReadOnlyDictionary<string, CultureMix> Countries { get; init; }

    /// <summary>region id → culture mix — wins over the country, a deliberate choice.</summary>
    public required IReadOnlyDictionary<string, CultureMix> Regions { get; init; }

    /// <summary>ICAO prefix → candidate cultures, longest prefix wins.</summary>
    public required IReadOnlyList<(string Prefix, IReadOnlyList<string> Countries)> IcaoPrefixes { get; init; }

    /// <summary>Game-reserved names, as normalised-word sequences.</summary>
    public required IReadOnlyList<IReadOnlyList<string>> Reserved { get; init; }

    /// <summary>Single words a generated name must not hit (keys, as
    /// <see cref="NameKeys.Of"/>).</summary>
    public required IReadOnlySet<string> Blocked { get; init; }

    /// <summary>Words that never count as a surname.</summary>
    public required IReadOnlySet<string> StopWords { get; init; }

    /// <summary>Initials a generated name must not start with (keys, as
    /// <see cref="NameKeys.Of"/>).</summary>
    public IReadOnlySet<string> BlockedInitials { get; init; } =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Builds the book from the two data files: the client names and the cultures.
    /// Pure: the only input is the text.
    /// </summary>
    public static NameBook Parse(string clientNamesJson, string culturesJson)
    {
        // Reads the string array under the given property and drops empty strings. A missing
        // property, or one that is not an array, gives an empty list rather than an error.
        static List<string> List(JsonElement e, string name) => e.TryGetProperty(name, out var a)
            && a.ValueKind == JsonValueKind.Array ? [.. a.EnumerateArray().Select(x => x.GetString()!).Where(x => x.Length > 0)] : [];

        // Each property becomes a place id mapped to (culture id, weight) pairs in document order.
        // Unlike style patterns, weights are not filtered here. Keys compare case-insensitively,
        // so "us" and "US" in the same object make ToDictionary throw.
        static Dictionary<string, CultureMix> Mixes(JsonElement e) => e.EnumerateObject().ToDictionary(
            m => m.Name,
            m =>
            {
                var parts = new List<(string, double)>();
                parts.AddRange(m.Value.EnumerateObject().Select(p => (p.Name, p.Value.GetDouble())));
                return new CultureMix(parts);
            }, StringComparer.OrdinalIgnoreCase);

        // Both documents are disposed when Parse returns. Every value is copied out as strings,
        // doubles and lists first, so the book never holds a JsonElement.
        using var client = JsonDocument.Parse(clientNamesJson);
        using var culturesDoc = JsonDocument.Parse(culturesJson);
        var root = client.RootElement;
        var cultures = culturesDoc.RootElement;
        // regional pools fill in cultures that lack their own word lists
        var regionalPools = root.TryGetProperty("regionalNames", out var rp) ? rp : default;

        // Style names are case-sensitive, unlike the keys for countries and regions. If a name
        // appears twice in the JSON, the later entry overwrites the earlier one.
        var styles = new Dictionary<string, OperatorStyle>(StringComparer.Ordinal);
        foreach (var s in cultures.GetProperty("styles").EnumerateObject())
        {
            // "wordsFrom" names a top-level array in the client-names text, and it replaces the
            // inline "words" list. A name that isn't there gives an empty list.
            var words = s.Value.TryGetProperty("wordsFrom", out var from)
                ? List(root, from.GetString()!)
                : List(s.Value, "words");
            // Patterns with a weight of zero or less are dropped. "styles" and "patterns" are
            // required, and GetProperty throws if either is absent.
            var patterns = s.Value.GetProperty("patterns").EnumerateObject()
                .Select(p => (p.Name, p.Value.GetDouble())).Where(p => p.Item2 > 0).ToList();
            styles[s.Name] = new OperatorStyle(s.Name, words, List(s.Value, "suffixes"), List(s.Value, "leads"), patterns);
        }

        var namesByCulture = new Dictionary<string, NameCulture>(StringComparer.Ordinal);
        foreach (var c in cultures.GetProperty("cultures").EnumerateObject())
        {
            var v = c.Value;
            var first = List(v, "first");
            var male = List(v, "male");
            var female = List(v, "female");
            var last = List(v, "last");
            // fall back to the matching regional pools
            if (regionalPools.ValueKind == JsonValueKind.Object && regionalPools.TryGetProperty(c.Name, out var wh))
            {
                // The regional first names are borrowed only when both "first" and "male" are
                // empty. A culture with only male names keeps an empty first list, and the female
                // list is never filled from the pools.
                if (first.Count + male.Count == 0)
                {
                    first = List(wh, "first");
                }
                // Surnames fall back on their own, whatever happened to the first names.
                if (last.Count == 0)
                {
                    last = List(wh, "last");
                }
            }
            // Each entry is a two-element array, read as a (first, second) string pair.
            var femaleRule = v.TryGetProperty("femaleRule", out var fr)
                ? fr.EnumerateArray().Select(p => (p[0].GetString()!, p[1].GetString()!)).ToList()
                : [];
            // A culture without "style" is given "english", and "familyFirst" counts as false when
            // it is absent.
            namesByCulture[c.Name] = new NameCulture(
                c.Name,
                v.TryGetProperty("style", out var st) ? st.GetString()! : "english",
                first,
                male,
                female,
                last,
                femaleRule,
                v.TryGetProperty("familyFirst", out var ff) && ff.GetBoolean());
        }
        // the floor every lookup can fall back to
        if (!namesByCulture.ContainsKey(Fallback))
        {
            // Built from the top-level firstNames and lastNames only when the cultures text
            // defines no "us". This guarantees the Cultures[Fallback] lookup in Culture never
            // misses.
            namesByCulture[Fallback] = new NameCulture(Fallback, "english", List(root, "firstNames"), [], [], List(root, "lastNames"), [], false);
        }

        // Each entry is [prefix, [culture ids…]]. List order is kept, and the ids are not checked
        // here; MixFor filters them against Cultures.
        var prefixes = root.TryGetProperty("regionPrefixes", out var rp2)
            ? rp2.EnumerateArray().Select(p =>
            {
                var key = p[0].GetString()!;
                var values = new List<string>();
                values.AddRange(p[1].EnumerateArray().Select(x => x.GetString()!));
                return (Prefix: key, Countries: (IReadOnlyList<string>)new List<string>(values));
            }).ToList()
            : [];

        var reserved = new List<IReadOnlyList<string>>();
        // Reserved names become word sequences. Names that normalise to no words are dropped, and
        // duplicate sequences are removed with the first one kept.
        reserved.AddRange(List(cultures, "reserved").Select(NameKeys.Words).Where(w => w.Count > 0).Distinct(WordsComparer.Instance));

        // Blocked and BlockedInitials drop empty keys, but StopWords keeps them. A missing
        // "countries" or "regions" gives an empty map.
        var book = new NameBook
        {
            Cultures = namesByCulture,
            Styles = styles,
            Countries = cultures.TryGetProperty("countries", out var kg)
                ? Mixes(kg)
                : new Dictionary<string, CultureMix>(),
            Regions = cultures.TryGetProperty("regions", out var kr)
                ? Mixes(kr)
                : new Dictionary<string, CultureMix>(),
            IcaoPrefixes = prefixes,
            Reserved = new List<IReadOnlyList<string>>(reserved),
            Blocked = List(cultures, "blocked").Select(NameKeys.Of).Where(w => w.Length > 0).ToHashSet(StringComparer.Ordinal),
            StopWords = List(cultures, "stopWords").Select(NameKeys.Of).ToHashSet(StringComparer.Ordinal),
            BlockedInitials = List(cultures, "blockedInitials").Select(NameKeys.Of).Where(w => w.Length > 0).ToHashSet(StringComparer.Ordinal),
        };
        return book;
    }

    /// <summary>Equality of word sequences, for the reserved dedupe.</summary>
    private sealed class WordsComparer : IEqualityComparer<IReadOnlyList<string>>
    {
        public static readonly WordsComparer Instance = new();
        /// <summary>
        /// Two nulls count as unequal. That doesn't matter for the dedupe, because Words never
        /// returns null.
        /// </summary>
        public bool Equals(IReadOnlyList<string>? x, IReadOnlyList<string>? y) => x is not null && y is not null && x.SequenceEqual(y);
        /// <summary>
        /// Words never contain spaces, so two sequences that are equal under SequenceEqual join to
        /// the same string and hash alike.
        /// </summary>
        public int GetHashCode(IReadOnlyList<string> obj) => string.Join(' ', obj).GetHashCode(StringComparison.Ordinal);
    }

    /// <summary>The cultures that name an airport's people: the region's mix, else
    /// the country's, else the ICAO prefix's, else the fallback.</summary>
    public CultureMix MixFor(string? regionId, string country, string? icao)
    {
        // The region lookup uses the case-insensitive comparer from Mixes.
        if (!string.IsNullOrEmpty(regionId) && Regions.TryGetValue(regionId, out var regional))
        {
            return regional;
        }
        // An empty country skips this step and goes on to the ICAO lookup.
        if (!string.IsNullOrEmpty(country) && Countries.TryGetValue(country.ToUpperInvariant(), out var national))
        {
            return national;
        }
        if (!string.IsNullOrEmpty(icao))
        {
            // For "EGLL" with prefixes "E" and "EG", "EG" wins. Prefixes of equal length keep list
            // order, because OrderByDescending is stable. No match gives the default tuple, whose
            // Countries is null.
            var match = IcaoPrefixes
                .Where(p => icao.StartsWith(p.Prefix, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Prefix.Length).FirstOrDefault();
            // This check rejects the default tuple from a miss as well as a prefix that lists no
            // countries.
            if (match.Countries is { Count: > 0 })
            {
                // Only ids known to Cultures are kept, each with weight 1, so they are equally
                // likely. With ["gb","xx"] where only gb exists, the mix is gb alone. If none are
                // known, control falls through to the fallback.
                var valid = match.Countries.Where(Cultures.ContainsKey).ToList();
                if (valid.Count > 0)
                {
                    var parts = new List<(string, double)>();
                    parts.AddRange(valid.Select(c => (c, 1d)));
                    return new CultureMix(parts);
                }
            }
        }
        // Reached when no region, country or prefix gave a usable mix.
        return CultureMix.Of(Fallback);
    }

    /// <summary>The culture the mixes name, or the fallback for an unknown id.</summary>
    public NameCulture Culture(string id)
        => Cultures.TryGetValue(id, out var c) ? c : Cultures[Fallback];

    /// <summary>The culture's style, else "english", else any style the book has.</summary>
    public OperatorStyle StyleOf(NameCulture culture)
        => Styles.TryGetValue(culture.Style, out var s)
            ? s
            : Styles.TryGetValue("english", out var en) ? en : Styles.Values.First();
}

/// <summary>
/// Normalized key form of a place name, so the generator's output can be checked
/// against game names and against itself.
/// </summary>
public static class NameKeys
{
    /// <summary>
    /// The key: the name's normalised words concatenated.
    /// </summary>
    public static string Of(string name) => string.Concat(Words(name));

    /// <summary>
    /// The normalised words: folded to ASCII, lower-cased, "&amp;" read as "and",
    /// apostrophes dropped without splitting a word.
    /// </summary>
    public static IReadOnlyList<string> Words(string name)
    {
        // A null name becomes empty and yields no words. "&" is replaced after folding, so "A&B"
        // gives "a", "and", "b".
        var folded = Fold(name ?? "").Replace("&", " and ");
        var words = new List<string>();
        var sb = new StringBuilder();
        foreach (var ch in folded)
        {
            // Only ASCII letters and digits build words. Non-Latin letters that survive Fold act
            // as separators, so a name written wholly in them yields no words.
            if (char.IsAsciiLetterOrDigit(ch))
            {
                sb.Append(char.ToLowerInvariant(ch));
            }
            else if (ch != '\'' && ch != '’' && sb.Length > 0)
            {
                // Straight and curly apostrophes neither close a word nor get added, so "O'Brien"
                // gives "obrien". Any other character ends the current word, and runs of
                // separators add no empty words because of the length check.
                words.Add(sb.ToString());
                sb.Clear();
            }
        }
        // Flushes the last word, which has no separator after it.
        if (sb.Length > 0)
        {
            words.Add(sb.ToString());
        }
        return words;
    }

    /// <summary>
    /// Latin, ASCII form: diacritics are stripped, and letters that don't decompose
    /// are spelled out, so "Søndre" comes out "Sondre".
    /// </summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder(s.Length);
        // FormD splits an accented letter into its base and combining marks, and the check below
        // drops the marks, so "é" becomes "e".
        foreach (var ch in s.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            // These letters have no decomposition, so they are spelled out by hand. Every other
            // character passes through unchanged.
            sb.Append(ch switch
            {
                'ß' => "ss",
                'æ' => "ae",
                'Æ' => "AE",
                'ø' => "o",
                'Ø' => "O",
                'œ' => "oe",
                'Œ' => "OE",
                'ł' => "l",
                'Ł' => "L",
                'đ' => "d",
                'Đ' => "D",
                'ı' => "i",
                'þ' => "th",
                'Þ' => "Th",
                'ð' => "d",
                'Ð' => "D",
                'ħ' => "h",
                'ŋ' => "ng",
                _ => $"{ch}",
            });
        }
        // Recomposes whatever decomposed sequences remain, such as marks that are not
        // NonSpacingMark.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}

/// <summary>What a draw gives back: the name and the culture it came from.</summary>
public sealed record DrawnName(string Name, string Culture);
