/*
 * Parses an institutions CSV by its header names into records, rejecting empty input, rows without
 * an id, name or airport, and repeated ids. InstitutionIndex builds id and kind lookups over such
 * a list and caches them per list instance. ArchetypeTies and ArchetypeTieKind are plain settable
 * shapes for a tie-mix table.
 */
using BelveRo.Core.Seed;

namespace BelveRo.Core.Clients;

/// <summary>
/// A named place a client is anchored to, read from the institutions CSV.
/// </summary>
public sealed record Institution(
    string Id, string Name, string Kind, string City, string Country, string AirportIcao)
{
    /// <summary>Parse the institutions CSV (id,name,kind,city,country,airport).</summary>
    public static IReadOnlyList<Institution> Parse(TextReader reader)
    {
        // The first row must be the header, since columns are found by name rather than position.
        using var rows = CsvReader.ReadRows(reader).GetEnumerator();
        if (!rows.MoveNext())
        {
            throw new FormatException("Institutions CSV is empty.");
        }

        // Header names are trimmed and stripped of a leading byte-order mark. A header naming the
        // same column twice makes ToDictionary throw.
        var header = rows.Current
            .Select((h, i) => (h.Trim().TrimStart('\uFEFF'), i))
            .ToDictionary(x => x.Item1, x => x.Item2);
        // An absent column or a short row yields an empty string, so optional columns such as kind
        // or city default to empty.
        string Cell(string[] l, string col) =>
            header.TryGetValue(col, out var i) && i < l.Length ? l[i].Trim() : "";

        var all = new List<Institution>();
        // The header counts as row 1, and skipped blank rows still advance the count, so errors
        // name the row as it sits in the file.
        var n = 1;
        while (rows.MoveNext())
        {
            n++;
            var l = rows.Current;
            if (l.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }
            var id = Cell(l, "id");
            // Checked before the record is built, so one bad row fails the whole parse.
            if (id.Length == 0 || Cell(l, "name").Length == 0 || Cell(l, "airport").Length == 0)
            {
                throw new FormatException($"Institutions CSV line {n}: id, name and airport are required.");
            }
            all.Add(new Institution(
                id, Cell(l, "name"), Cell(l, "kind"), Cell(l, "city"), Cell(l, "country"),
                Cell(l, "airport").ToUpperInvariant()));
        }
        // Ids are compared with ordinal string equality after all rows are read, and only the
        // first repeated id is reported.
        var dup = all.GroupBy(i => i.Id).FirstOrDefault(g => g.Count() > 1);
        if (dup is not null)
        {
            throw new FormatException("Institutions CSV lists " + dup.Key + " more than once.");
        }
        return all;
    }
}

/// <summary>A memoized id and kind index over an institution catalog.</summary>
public sealed class InstitutionIndex
{
    /// <summary>
    /// Keyed by list reference, so each index lives only as long as its list and equal but separate
    /// lists get separate indexes.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IReadOnlyList<Institution>, InstitutionIndex> Indexes = new();
    /// <summary>
    /// The list's count when it was indexed, which Of uses to tell whether the index is stale.
    /// </summary>
    readonly int _count;
    readonly Dictionary<string, Institution> _byId = new(StringComparer.Ordinal);
    readonly Dictionary<string, List<Institution>> _byKind = new(StringComparer.Ordinal);

    private InstitutionIndex(IReadOnlyList<Institution> all)
    {
        _count = all.Count;
        foreach (var i in all)
        {
            // Parse already rejects repeated ids, but for other lists TryAdd keeps the first entry
            // under an id.
            _byId.TryAdd(i.Id, i);
            // Each kind's list keeps the catalog's order, which is the stable order OfKind
            // promises.
            if (!_byKind.TryGetValue(i.Kind, out var set)) _byKind[i.Kind] = set = [];
            set.Add(i);
        }
    }

    /// <summary>The cached index of an institution list.</summary>
    public static InstitutionIndex Of(IReadOnlyList<Institution> all)
    {
        var idx = Indexes.GetValue(all, static a => new InstitutionIndex(a));
        // When items have been added to or removed from the list since it was indexed, its count
        // differs and the index is rebuilt and replaces the cached one. An edit that leaves the
        // count unchanged keeps the old index.
        if (idx._count != all.Count) Indexes.AddOrUpdate(all, idx = new(all));
        return idx;
    }

    /// <summary>The institution, or null.</summary>
    public Institution? Find(string id) => _byId.GetValueOrDefault(id);

    /// <summary>The institutions of one kind, in their stable order, or none.</summary>
    public IReadOnlyList<Institution> OfKind(string kind) =>
        _byKind.TryGetValue(kind, out var set) ? set : [];
}

/// <summary>
/// The tie-mix table: how many ties an archetype holds, and its weighted kinds.
/// </summary>
public sealed class ArchetypeTies
{
    /// <summary>The possible tie counts.</summary>
    public int[] Count { get; set; } = [];
    /// <summary>Kind keys: weight and role pool.</summary>
    public Dictionary<string, ArchetypeTieKind> Kinds { get; set; } = [];
}

/// <summary>One kind's weight and the roles a tie of that kind may take.</summary>
public sealed class ArchetypeTieKind
{
    /// <summary>Relative probability against the other kinds present.</summary>
    public double Weight { get; set; }
    /// <summary>The role ids a tie of this kind may take.</summary>
    public List<string> Roles { get; set; } = [];
}
