/*
 * Turns a caller's key into deterministic names for pilots, operators and clients. Every choice
 * goes through Seeded with the key plus a fixed suffix such as ":culture", ":female" or ":3:last",
 * so one key always yields the same culture, gender and words. Each maker first picks a home
 * culture by weight from the mix, may swap it for a foreign one, then draws candidates and tests
 * them with Fits or, for clients, with only the taken and blocked checks. The caller's isTaken
 * predicate is the only link to existing names; when draws run out, the makers fall back to middle
 * initials, fresh words or numerals.
 */
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Names;

/// <summary>
/// Family holds the base surname, while Last carries the form shown in Name, which differs for a
/// single woman in a culture with a female form.
/// </summary>
public sealed record ClientName(string First, string Last, string Family, string Name, string Culture);

// What the generator actually reaches for.
//
// A person: a culture, a gender, a given name and a family name joined the way that culture writes
//   them. There is no title and no decoration — a pilot is a person.
// An operator: a pattern drawn by weight and filled from the culture's style words, towns, surnames,
//   leads and suffixes. Same seed, same answer, every time.
// A client: a given name from a culture, optionally a couple sharing one family name. Only taken and
//   blocked names are retried.
public sealed class NameMaker(NameBook book, NameOptions options)
{
    public NameBook Book { get; } = book;

    // Letters used for initials; I, O, Q, U, X, Y and Z are left out.
    private const string Initials = "ABCDEFGHJKLMNPRSTVW";

    // A pilot's own culture and script.
    //
    // A clash is retried a few times and then resolved by adding a middle initial and finally a
    // numeral, so a name unique against the whole registry always comes back.
    public DrawnName Person(CultureMix mix, string key,
        Func<string, bool> isTaken)
    {
        var culture = Book.Culture(PersonCulture(mix, key));

        // Gender is drawn once from the key, outside the loops, so every retry and fallback keeps
        // the same gender; a culture that is not gendered never sets female.
        var female = culture.Gendered && (double)Seeded.Unit(key + ":female") * 100 < options.Pilots.FemalePercent;
        // An Attempts value of zero or less still gives one draw.
        var tries = Math.Max(1, options.Attempts);
        string? last = null;
        for (var i = 0; i < tries; i++)
        {
            // Each attempt appends its index to the key, so attempt 0 and attempt 1 draw from
            // distinct seeds while staying repeatable.
            var name = PersonName(culture, female, $"{key}:{i}", null);
            last = name;
            if (Fits(name, isTaken, false)) return new(name, culture.Id);
        }

        // Everything that normally sounds right is taken. Add a middle initial before inventing a
        // number: "Given A. Family", and only then "Given A. Family 2".
        for (var i = 0; i < tries; i++)
        {
            // The "m" and "mi" keys differ from the first loop's, so the name and the initial are
            // both drawn afresh; with FamilyFirst the result reads "Family A. Given".
            var name = PersonName(culture, female, $"{key}:m{i}",
                Initials[Seeded.Int($"{key}:mi{i}", 0, Initials.Length - 1)]);
            last = name;
            if (Fits(name, isTaken, false)) return new(name, culture.Id);
        }
        // Numbering starts at 2 on the last middle-initial candidate and is checked only against
        // isTaken, not length or blocked words, so the first free numeral is returned.
        for (var n = 2; ; n++)
        {
            var named = $"{last} {n}";
            if (!isTaken(NameKeys.Of(named))) return new(named, culture.Id);
        }
    }

    /// <summary>
    /// Rates come from the caller rather than from options, and couple asks for a two-person name
    /// sharing one family name.
    /// </summary>
    public ClientName Client(
        CultureMix mix,
        string key,
        double foreignPercent,
        double femalePercent,
        bool couple,
        Func<string, bool> isTaken)
    {
        // Mix parts naming a culture the book lacks are dropped before weighting; if none remain
        // or every weight is zero, home becomes "us".
        var known = mix.Parts.Where(p => Book.Cultures.ContainsKey(p.Culture)).ToList();
        var home = Weighted(known, key + ":culture") ?? "us";

        // Foreign candidates are every other book culture in ordinal order, so the pick does not
        // depend on dictionary ordering.
        var foreign = Book.Cultures.Keys
            .Where(c => c != home)
            .OrderBy(c => c, StringComparer.Ordinal)
            .ToList();

        // With a 10 percent rate, a key whose ":foreign" unit is 0.07 gives 7 < 10 and goes
        // abroad; a unit of 0.12 gives 12 and stays home.
        var culture = Book.Culture(foreign.Count > 0 && (double)Seeded.Unit(key + ":foreign") * 100 < foreignPercent
            ? Pick(foreign, key + ":abroad")
            : home);

        var female = culture.Gendered && (double)Seeded.Unit(key + ":female") * 100 < femalePercent;

        ClientName? last = null;
        for (var i = 0; i < Math.Max(1, options.Attempts); i++)
        {
            last = ClientDraw(culture, female, couple, $"{key}:{i}");
            // Clients are checked only for taken names and blocked words; the length and brand
            // rules of Fits do not apply.
            if (isTaken(last.Name)) continue;
            if (NameKeys.Words(last.Name).Any(Book.Blocked.Contains)) continue;
            return last;
        }
        // When every attempt fails, the final draw is returned even though it is taken or blocked.
        return last!;
    }

    private static ClientName ClientDraw(NameCulture c, bool female, bool couple, string k)
    {
        // Cultures that are not gendered use First, or Male when First is empty.
        string Given(bool woman, string at) => c.Gendered
            ? Pick(woman ? c.Female : c.Male, at)
            : Pick(c.First.Count > 0 ? c.First : c.Male, at);

        var given = Given(female, k + ":first");
        var last = Pick(c.Last, k + ":last");

        if (couple)
        {
            // In a gendered culture the partner draws from the other gender's list; otherwise the
            // first given name is excluded, unless it is the only one, in which case
            // DefaultIfEmpty lets both share it.
            var secondGiven = c.Gendered
                ? Given(!female, k + ":second")
                : Pick((c.First.Count > 0 ? c.First : c.Male).Where(f => f != given).DefaultIfEmpty(given).ToList(), k + ":second");
            // A couple keeps the base surname in both Last and Family.
            return new(given, last, last, $"{given} and {secondGiven} {last}", c.Id);
        }

        // A single woman gets the culture's female form, while Family keeps the base surname.
        var famDee = female ? c.FemaleForm(last) : last;
        return new(given, famDee, last, $"{given} {famDee}", c.Id);
    }

    public DrawnName Operator(
        CultureMix mix,
        IReadOnlyList<string> places,
        string key,
        Func<string, bool> isTaken)
    {
        var cultureId = OperatorCulture(mix, key);
        var culture = Book.Culture(cultureId);
        var style = Book.StyleOf(culture);

        // Unique towns only, in the book's own order: a place with two rows behind it would
        // be drawn twice as often, and its name would say nothing new.
        var towns = places.Select(CleanPlace).Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToList();

        // A pattern needing an empty word list can never be written, whichever ending comes up
        var patterns = style.Patterns.Where(p => Usable(p.Item1, style, culture, towns)).ToList();

        var tries = Math.Max(1, options.Attempts);
        // Patterns get twice the usual number of attempts; with no usable pattern this loop is
        // skipped entirely.
        for (var i = 0; i < tries * 2 && patterns.Count > 0; i++)
        {
            var k = $"{key}:{i}";
            // Each attempt reseeds both the pattern choice and every placeholder through the same
            // indexed key.
            var name = Fill(Weighted(patterns, k + ":pattern")!, style, culture, towns, k);
            if (Fits(name, isTaken, brand: true)) return new(name, culture.Id);
        }

        // Everything normal is taken or blocked. Two fresh words, then words and a draw-order numeral.
        for (var i = 0; i < tries; i++)
        {
            var k = $"{key}:w{i}";
            // A style without words borrows the words of the "us" style.
            var words = style.Words.Count > 0 ? style.Words : Book.StyleOf(Book.Culture("us")).Words;
            var name = Collapse(
                $"{Pick(words, k + ":a")} {Pick(words, k + ":b")} {Pick(Suffixes(style), k + ":s")}");
            if (Fits(name, isTaken, brand: true)) return new(name, culture.Id);
        }
        for (var n = 1; ; n++)
        {
            // The last resort is three initials, the numeral and a suffix, such as "BKT 1
            // Aviation" with the default suffix, and it is tested only with isTaken.
            var name = $"{InitialsOf($"{key}:x{n}")} {n} {Pick(Suffixes(style), $"{key}:xs{n}")}";
            if (!isTaken(NameKeys.Of(name))) return new(name, culture.Id);
        }
    }

    // What a candidate must clear, and where the blocked list bites.
    //
    // Blocked words and long blocked names buried inside the name are banned everywhere. `brand:true`
    // adds the operator rules: no 2-4 letter blocked initials as a word, and no reserved brand, whole or
    // as a run of words.
    public bool Fits(string name, Func<string, bool> isTaken, bool brand)
    {
        // The length ceiling is MaxLength but never below eight: a MaxLength of 5 still allows 8
        // characters.
        if (name.Length == 0 || name.Length > Math.Max(8, options.MaxLength)) return false;
        var words = NameKeys.Words(name);
        // A name with no key words, or with any single word on the blocked list, fails for people
        // and operators alike.
        if (words.Count == 0 || words.Any(Book.Blocked.Contains)) return false;
        // Operators only: a word of 2 to 4 letters in BlockedInitials fails, as does any 3-letter
        // word containing "ss".
        if (brand && words.Any(w => w.Length is >= 2 and <= 4
                                    && (Book.BlockedInitials.Contains(w) || (w.Length == 3 && w.Contains("ss")))))
            return false;

        // The words joined without spaces form the key used for the substring checks and for
        // isTaken.
        var key = string.Concat(words);
        // Only blocked entries of five or more characters are searched inside the joined key;
        // shorter entries are matched only as whole words above.
        if (Book.Blocked.Any(b => b.Length >= 5 && key.Contains(b, StringComparison.Ordinal))) return false;
        if (brand && IsBrand(words, key)) return false;
        return !isTaken(key);
    }

    /// <summary>
    /// Each reserved brand is a word list. A name matches when the joined brand equals the key,
    /// when a joined brand of seven or more characters appears anywhere in the key, or when the
    /// brand's words form a consecutive run in the name. A brand of "sky" and "jet" (six
    /// characters) matches only the key "skyjet" or the run "sky jet" inside "blue sky jet
    /// charter".
    /// </summary>
    public bool IsBrand(IReadOnlyList<string> words, string key)
    {
        foreach (var brand in Book.Reserved)
        {
            var mark = string.Concat(brand);
            if (mark == key) return true;
            if (mark.Length >= 7 && key.Contains(mark, StringComparison.Ordinal)) return true;
            for (var i = 0; i + brand.Count <= words.Count; i++)
                if (Enumerable.Range(0, brand.Count).All(j => words[i + j] == brand[j])) return true;
        }
        return false;
    }

    // ---------------------------------------------------------------------
    // Who the syllables belong to
    // ---------------------------------------------------------------------

    // Where a pilot comes from. Taken from the key, so their culture is the same every time. Only
    // `ForeignFrom` rows whose culture this book actually has may be the foreign draw.
    public string PersonCulture(CultureMix mix, string key)
    {
        var known = mix.Parts.Where(p => Book.Cultures.ContainsKey(p.Culture)).ToList();
        var home = Weighted(known, key + ":culture") ?? "us";
        // A home-specific rate in ForeignPercentByCulture replaces the global ForeignPercent
        // rather than adding to it.
        var foreignPercent = options.Pilots.ForeignPercentByCulture.TryGetValue(home, out var byCulture)
            ? byCulture
            : options.Pilots.ForeignPercent;
        // Only ForeignFrom cultures other than home that the book knows qualify; an empty list
        // keeps every pilot at home.
        var foreign = options.Pilots.ForeignFrom.Where(c => c != home && Book.Cultures.ContainsKey(c)).ToList();
        return foreign.Count > 0 && (double)Seeded.Unit(key + ":foreign") * 100 < foreignPercent
            ? Pick(foreign, key + ":abroad") : home;
    }

    public string OperatorCulture(CultureMix mix, string key)
    {
        var known = mix.Parts.Where(p => Book.Cultures.ContainsKey(p.Culture)).ToList();
        var home = Weighted(known, key + ":culture") ?? "us";
        // Unlike pilots, the foreign pool is every book culture, home included, so a foreign draw
        // can still land on home; a rate of zero skips the draw.
        return options.Operators.ForeignPercent > 0 && (double)Seeded.Unit(key + ":foreign") * 100 < options.Operators.ForeignPercent
            ? Pick(Book.Cultures.Keys.OrderBy(c => c, StringComparer.Ordinal).ToList(), key + ":abroad")
            : home;
    }

    // ---------------------------------------------------------------------
    // Assembling a person or an operator
    // ---------------------------------------------------------------------

    private static string PersonName(NameCulture c, bool female, string k, char? middle)
    {
        var first = c.Gendered
            ? Pick(female ? c.Female : c.Male, k + ":first")
            : Pick(c.First.Count > 0 ? c.First : c.Male, k + ":first");
        var last = Pick(c.Last, k + ":last");
        // The female form is applied before assembly, so the middle initial sits beside the
        // adjusted surname.
        if (female) last = c.FemaleForm(last);

        var mid = middle is { } m ? $" {m}." : "";
        // FamilyFirst puts the surname ahead of the given name, with any middle initial right
        // after the surname.
        return c.FamilyFirst ? $"{last}{mid} {first}" : $"{first}{mid} {last}";
    }

    // `{word}` needs style words, `{place}` needs towns, `{last}` needs surnames, `{lead}` needs
    // leads and `{suffix}` needs a suffix. A pattern is usable only when every list it draws from
    // has something in it.
    private static bool Usable(string pattern, OperatorStyle style, NameCulture culture, IReadOnlyList<string> towns) =>
        (!pattern.Contains("{word}") || style.Words.Count > 0) &&
        (!pattern.Contains("{place}") || towns.Count > 0) &&
        (!pattern.Contains("{last}") || culture.Last.Count > 0) &&
        (!pattern.Contains("{lead}") || style.Leads.Count > 0) &&
        (!pattern.Contains("{suffix}") || Suffixes(style).Count > 0);

    /// <summary>
    /// Without configured suffixes, the single default keeps {suffix} patterns and the fallback
    /// names always writable.
    /// </summary>
    private static IReadOnlyList<string> Suffixes(OperatorStyle style) =>
        style.Suffixes.Count > 0 ? style.Suffixes : new[] { "Aviation" };

    private static string Fill(string pattern, OperatorStyle style, NameCulture culture,
        IReadOnlyList<string> towns, string k)
    {
        var s = pattern;
        // Replace swaps every occurrence for one pick, so a pattern using {word} twice repeats the
        // same word.
        if (s.Contains("{word}")) s = s.Replace("{word}", Pick(style.Words, k + ":word"));
        if (s.Contains("{place}")) s = s.Replace("{place}", Pick(towns, k + ":place"));
        if (s.Contains("{last}")) s = s.Replace("{last}", Pick(culture.Last, k + ":last"));
        if (s.Contains("{lead}")) s = s.Replace("{lead}", Pick(style.Leads, k + ":lead"));
        if (s.Contains("{suffix}")) s = s.Replace("{suffix}", Pick(Suffixes(style), k + ":suffix"));
        // {initials} needs no list, which is why Usable never rejects it.
        if (s.Contains("{initials}")) s = s.Replace("{initials}", InitialsOf(k));
        // Collapse removes the doubled or edge spaces left when a filled value is empty or padded.
        return Collapse(s);
    }

    // Three letters from the safe initials.
    private static string InitialsOf(string k) =>
        string.Concat(Enumerable.Range(0, 3)
            .Select(i => Initials[Seeded.Int($"{k}:i{i}", 0, Initials.Length - 1)]));

    // ---------------------------------------------------------------------
    // Towns, minus the parts that are not a town at all
    // ---------------------------------------------------------------------

    // Drops separators and the book's stop words from a place, so only the town itself is left.
    public string CleanPlace(string? place)
    {
        // A piece is dropped when its key is a stop word or empty, as with pieces made only of
        // punctuation.
        var words = (place ?? "").Split(new[] { ' ', '/', ',', '(', ')' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !Book.StopWords.Contains(NameKeys.Of(w)) && NameKeys.Of(w).Length > 0)
            .ToList();
        // A result of one character or of more than 18 is rejected whole rather than cut, so a
        // 24-character three-word place gives no town.
        var out_ = string.Join(' ', words);

        // No invented place name: anything beyond Latin script, or too short or too long for a town,
        // gives no place at all.
        return out_.Any(ch => ch > '\u024F') ? ""
            : out_.Length is <= 1 or > 18 ? "" : out_;
    }

    private static string Collapse(string s) =>
        string.Join(' ', s.Split(' ', StringSplitOptions.RemoveEmptyEntries));

    // ---------------------------------------------------------------------
    // Deterministic picks
    // ---------------------------------------------------------------------

    private static T Pick<T>(IReadOnlyList<T> items, string key) => Seeded.Pick(key, items);

    // Where the mix SAYS the text comes from. Never an ordering heuristic.
    private static string? Weighted(IReadOnlyList<(string, double)> items, string key)
    {
        // Negative weights count as zero in both the total and the walk.
        var total = items.Sum(i => Math.Max(0, i.Item2));
        if (items.Count == 0 || total <= 0) return null;
        // With weights us 3 and gb 1, the total is 4; a unit of 0.8 puts at at 3.2, which is 0.2
        // after us and -0.8 after gb, so gb is chosen.
        var at = (double)Seeded.Unit(key) * total;
        foreach (var (id, weight) in items)
        {
            at -= Math.Max(0, weight);
            if (at < 0) return id;
        }
        // Reached only when the walk never drops below zero, and then the last id is returned.
        return items[^1].Item1;
    }
}
