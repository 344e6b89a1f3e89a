/*
 * Keeps an in-memory snapshot of the save database's approved sim-model matches and live added
 * types. LoadAsync rebuilds it under a one-at-a-time gate and swaps it whole, so readers never see
 * a half-built set. LoadAsync also rebuilds the economy's type costs and works out which added
 * types no import delivered. Merge and WithModel lay additions and marked models over the shipped
 * reference. ResolveAsync tries an approved match first, then falls back to DesignatorAsync's ICAO
 * lookup ranked by title words. The static sync methods work on a caller's context to restore
 * dropped added types and fill missing figures.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// SimConnect model strings the type reference doesn't recognise, the
/// owner's marked matches and types, and the shipped reference overlaid
/// with both.
///
/// One place for all three: each touches the others' types — a match
/// naming a type no import delivered, an added type's model worth keeping,
/// a mark deciding a model the reference can't — so handled apart they
/// silently miss the case where they meet.
/// </summary>
public sealed class ModelCatalog
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly EconomyOptions _economy;
    private readonly ILogger<ModelCatalog> _logger;
    private readonly PilotDataFiles _files;
    /// <summary>
    /// Lets only one LoadAsync run at a time, so two reloads can't interleave their cost rebuild
    /// and snapshot swap.
    /// </summary>
    private readonly SemaphoreSlim _loading = new(1, 1);
    /// <summary>
    /// Replaced whole by LoadAsync and read through Volatile.Read, so each reader sees one
    /// consistent set of aliases, additions and aside names.
    /// </summary>
    private Snapshot _snap = Snapshot.Empty;
    /// <summary>
    /// Copied from the economy options on the first load only. Later loads start from this copy
    /// rather than from TypeCosts, which LoadAsync overwrites with the merged set, so a removed
    /// addition's costs don't linger.
    /// </summary>
    private Dictionary<string, TypeCostOptions> _shippedCosts;
    private IReadOnlyDictionary<string, string> _shippedModels;

    public ModelCatalog(
        IDbContextFactory<SaveDbContext> saveFactory,
        EconomyOptions economy,
        ILogger<ModelCatalog> logger = null,
        PilotDataFiles files = null)
    {
        _saveFactory = saveFactory;
        _economy = economy;
        _logger = logger;
        _files = files;
    }

    /// <summary>The shipped reference's model names by type, read once.</summary>
    public IReadOnlyDictionary<string, string> ShippedModels
    {
        get
        {
            if (_shippedModels is { } known)
                return known;

            // With no data files or no ratings CSV, an empty map is cached, so the file is never
            // looked for again by this instance.
            var path = _files?.AircraftRatingsCsv;
            if (path is null || !File.Exists(path))
                return _shippedModels = new Dictionary<string, string>();

            using var reader = new StreamReader(path);
            // Rows without a model name are skipped. When a type appears on several rows, the
            // first row's model name wins, with type names compared case-sensitively.
            return _shippedModels = RatingRules.Parse(reader)
                .Where(i => !string.IsNullOrEmpty(i.ModelName))
                .GroupBy(i => i.TypeName, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.First().ModelName, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Rises by one per LoadAsync from zero for the empty snapshot, so callers can tell a reload
    /// happened.
    /// </summary>
    public int Version => Volatile.Read(ref _snap).Version;

    public IReadOnlyList<SimModelAlias> Aliases => Volatile.Read(ref _snap).Aliases;

    public IReadOnlyList<TypeAddition> Additions => Volatile.Read(ref _snap).Additions;

    /// <summary>
    /// Added-type names that no import delivered, compared ignoring case.
    /// </summary>
    public IReadOnlySet<string> AsideFromCodes => Volatile.Read(ref _snap).Aside;

    public async Task LoadAsync(CancellationToken ct = default)
    {
        // A cancelled wait throws before the try, so Release only runs for a wait that actually
        // took the gate.
        await _loading.WaitAsync(ct);
        try
        {
            await using var db = await _saveFactory.CreateDbContextAsync(ct);

            // Only unremoved matches, in creation order with Id breaking ties, so the order handed
            // to the matcher is stable between loads.
            var aliases = await db.SimModelAliases.AsNoTracking()
                .Where(a => a.RemovedUtc == null)
                .OrderBy(a => a.CreatedUtc)
                .ThenBy(a => a.Id)
                .ToListAsync(ct);
            var additions = await db.TypeAdditions.AsNoTracking()
                .Where(a => a.RemovedUtc == null && a.Live)
                .OrderBy(a => a.CreatedUtc)
                .ToListAsync(ct);

            var names = additions.Select(a => a.TypeName).ToList();
            // Added types that also exist as rows whose SourceType isn't "admin"; only those count
            // as delivered by an import.
            var imported = await db.AircraftTypes.AsNoTracking()
                .Where(t => names.Contains(t.JetCardName) && t.SourceType != "admin")
                .Select(t => t.JetCardName)
                .ToListAsync(ct);
            var taken = imported.ToHashSet(StringComparer.Ordinal);
            // The remaining names form the aside set, which ResolveAsync keeps out of the
            // designator lookup.
            var aside = names.Where(n => !taken.Contains(n))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            _shippedCosts ??= new Dictionary<string, TypeCostOptions>(_economy.TypeCosts);
            var costs = new Dictionary<string, TypeCostOptions>(_shippedCosts);
            foreach (var addition in additions)
            {
                // Shipped costs win, so an addition named like a shipped type keeps the shipped
                // figures.
                if (costs.ContainsKey(addition.TypeName))
                    continue;
                try
                {
                    // A null result leaves the type without costs. Malformed JSON is logged and
                    // skipped, so one bad row doesn't stop the load.
                    if (JsonSerializer.Deserialize<TypeCostOptions>(addition.CostsJson, Json) is { } parsed)
                        costs[addition.TypeName] = parsed;
                }
                catch (JsonException ex)
                {
                    _logger?.LogWarning(ex, "The added type {Type}'s costs can't be read", addition.TypeName);
                }
            }
            _economy.TypeCosts = costs;

            var previous = Volatile.Read(ref _snap);
            // The swap comes only after every read has succeeded, so an exception earlier leaves
            // the old snapshot in place.
            Volatile.Write(ref _snap, new Snapshot(previous.Version + 1, aliases, additions, aside));

            if (aliases.Count + additions.Count > 0)
                _logger?.LogInformation(
                    "Scanned models: {Aliases} approved match(es), {Types} type(s) only in the database",
                    aliases.Count, additions.Count);
        }
        finally
        {
            _loading.Release();
        }
    }

    /// <summary>The shipped reference with the added types and the marked models laid over it.</summary>
    public Dictionary<string, AircraftRatingInfo> Merge(IReadOnlyDictionary<string, AircraftRatingInfo> shipped)
    {
        // A fresh ordinal-keyed copy, so the caller's map is never changed.
        var merged = new Dictionary<string, AircraftRatingInfo>(shipped, StringComparer.Ordinal);
        var snap = Volatile.Read(ref _snap);

        // TryAdd lets a shipped type of the same name win over an addition.
        foreach (var addition in snap.Additions)
            merged.TryAdd(addition.TypeName, new AircraftRatingInfo(
                addition.TypeName, addition.Powerplant, addition.Engines,
                addition.TypeRating, addition.Sim, addition.ModelName));

        // Only aliases that count as a sim model and aren't NotType add models, and only to types
        // present after the additions; an alias naming any other type is dropped here.
        foreach (var alias in snap.Aliases.Where(a => a != null && a.CountsAsSimModel && !a.NotType))
        {
            if (merged.TryGetValue(alias.TypeName, out var info))
                merged[alias.TypeName] = WithModel(info, alias.Sim, alias.ModelName);
        }
        return merged;
    }

    public static AircraftRatingInfo WithModel(AircraftRatingInfo info, SimModel sim, string modelName)
    {
        var model = modelName?.Trim();
        // A known sim on the reference is kept. Otherwise the alias's sim is used, with None or
        // Unknown becoming AddOn.
        var known = info.Sim is not (SimModel.None or SimModel.Unknown);
        var source = known
            ? info.Sim
            : sim is SimModel.None or SimModel.Unknown ? SimModel.AddOn : sim;

        if (string.IsNullOrEmpty(model))
            return info with { Sim = source };
        // A model already contained in the list, ignoring case, only updates Sim. For example,
        // existing "A320neo" with model "A320" appends nothing.
        if (!string.IsNullOrEmpty(info.ModelName)
            && info.ModelName.Contains(model, StringComparison.OrdinalIgnoreCase))
            return info with { Sim = source };

        // On a first model the add-on prefix appears only when an add-on is laid over a known,
        // non-AddOn sim. On an appended model it appears whenever the alias sim is AddOn: "Foo"
        // plus AddOn "Bar" gives "Foo; add-on: Bar".
        var markAddOn = sim == SimModel.AddOn && known && info.Sim != SimModel.AddOn;
        var models = string.IsNullOrEmpty(info.ModelName)
            ? (markAddOn ? "add-on: " : "") + model
            : info.ModelName + "; " + (sim == SimModel.AddOn ? "add-on: " : "") + model;
        return info with { Sim = source, ModelName = models };
    }

    /// <summary>
    /// Reads the current snapshot once. With no aliases it returns Nothing without calling the
    /// matcher, and it completes synchronously.
    /// </summary>
    public Task<ModelMatch> MatchAsync(ModelKeys keys, CancellationToken ct = default)
    {
        var aliases = Aliases;
        return Task.FromResult(aliases.Count == 0
            ? new ModelMatch(null, ModelMatchRule.None, new HashSet<string>())
            : ModelMatching.Aliases(keys, aliases.Select(a => a.Entry)));
    }

    public async Task<(string, ModelMatchRule)> ResolveAsync(
        ModelKeys keys, string atcModel, string title, CancellationToken ct = default)
    {
        var match = await MatchAsync(keys, ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var aliased = match.TypeName;
        // An approved match counts only when its type exists in the database; otherwise the lookup
        // falls through to the designator.
        if (aliased != null && await db.AircraftTypes.AnyAsync(t => t.JetCardName == aliased, ct))
            return (aliased, match.Rule);

        // Types the matcher excluded and the aside names are both kept out of the ICAO candidates,
        // ignoring case.
        var excluded = new HashSet<string>(match.BlockedTypes, StringComparer.OrdinalIgnoreCase);
        excluded.UnionWith(AsideFromCodes);
        var designated = await DesignatorAsync(db, atcModel, title, excluded, ct, ShippedModels);
        return designated != null
            ? (designated, ModelMatchRule.Designator)
            : (null, ModelMatchRule.None);
    }

    /// <param name="db">read from whichever context the caller made</param>
    /// <param name="title">the sim's aircraft title — the word overlap
    /// breaks the sister-type tie the ICAO can't</param>
    public static async Task<string> DesignatorAsync(
        SaveDbContext db, string atcModel, string title, IReadOnlySet<string> excluded,
        CancellationToken ct, IReadOnlyDictionary<string, string> models = null)
    {
        var icao = RatingRules.IcaoFromAtcModel(atcModel);
        if (icao == null)
            return null;

        // Exclusion is applied in memory after the query.
        var candidates = (await db.AircraftTypes.AsNoTracking()
                .Where(t => t.Icao == icao)
                .Select(t => t.JetCardName)
                .ToListAsync(ct))
            .Where(n => excluded == null || !excluded.Contains(n))
            .ToList();
        // Zero candidates give null, and one is returned without scoring.
        if (candidates.Count <= 1)
            return candidates.FirstOrDefault();

        // The score is the name words found in the title plus extra shipped-model words found
        // there. Against title "Foo 200 Pro", "Foo 200" scores 2 and "Foo 300" scores 1. Ties go
        // to the ordinal-first name, so the pick repeats.
        return candidates
            .OrderByDescending(n => Overlap(n, title ?? "")
                + ModelOverlap(n, models?.GetValueOrDefault(n), title ?? ""))
            .ThenBy(n => n, StringComparer.Ordinal)
            .First();
    }

    /// <summary>
    /// Counts the name's space-split words that occur anywhere in the title ignoring case, so a
    /// word can match inside a longer title word.
    /// </summary>
    private static int Overlap(string name, string title) =>
        name.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Count(w => title.Contains(w, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Counts model words found in the title but not in the type name, so words Overlap already
    /// scored aren't counted twice; the "add-on" marker never scores.
    /// </summary>
    private static int ModelOverlap(string name, string models, string title)
    {
        if (string.IsNullOrEmpty(models))
            return 0;

        var titleWords = ModelWords(title);
        var nameWords = ModelWords(name);
        return ModelWords(models)
            .Count(w => w != "add-on" && !nameWords.Contains(w) && titleWords.Contains(w));
    }

    private static HashSet<string> ModelWords(string text)
    {
        // Lowercased words split on spaces and common punctuation, so "add-on:" yields "add-on".
        var words = new HashSet<string>();
        foreach (var word in text
                     .Split(new[] { ' ', ';', ':', ',', '(', ')', '/' }, StringSplitOptions.RemoveEmptyEntries)
                     .Select(w => w.ToLowerInvariant()))
            words.Add(word);
        return words;
    }

    /// <summary>
    /// Puts back the live added types a type sync dropped, then applies the
    /// figure fills. Returns how many types came back and how many fills held.
    /// </summary>
    public static async Task<(int, int)> AfterTypeSyncAsync(SaveDbContext db, CancellationToken ct = default)
    {
        var live = await db.TypeAdditions.AsNoTracking()
            .Where(a => a.RemovedUtc == null && a.Live)
            .ToListAsync(ct);

        var restored = 0;
        if (live.Count > 0)
        {
            var names = live.Select(a => a.TypeName).ToList();
            var have = (await db.AircraftTypes
                    .Where(t => names.Contains(t.JetCardName))
                    .Select(t => t.JetCardName)
                    .ToListAsync(ct))
                .ToHashSet(StringComparer.Ordinal);

            // Only live additions whose name is missing exactly from the types are put back.
            foreach (var addition in live.Where(a => !have.Contains(a.TypeName)))
            {
                // An unreadable draft is skipped and not counted.
                var type = ReadType(addition.DraftJson);
                if (type is null)
                    continue;
                // Stored timestamps are reset to default and DeletedUtc is cleared, so a deletion
                // mark in the draft doesn't come back with it.
                type.CreatedUtc = default;
                type.UpdatedUtc = default;
                type.DeletedUtc = null;
                db.AircraftTypes.Add(type);
                restored++;
            }

            // Saved before the fills run, because their query only finds restored types once they
            // are in the database.
            if (restored > 0)
                await db.SaveChangesAsync(ct);
        }

        var filled = await ApplyFillsAsync(db, ct);
        return (restored, filled);
    }

    public static AircraftType ReadType(string json)
    {
        try
        {
            // Returns null on malformed JSON; other exceptions, such as for a null string, still
            // propagate.
            return JsonSerializer.Deserialize<AircraftType>(json, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static async Task<int> ApplyFillsAsync(SaveDbContext db, CancellationToken ct = default)
    {
        // Creation order means the earliest fill for a field wins, since Fill skips a figure
        // already set.
        var fills = await db.TypeFigureFills.AsNoTracking()
            .Where(f => f.RemovedUtc == null)
            .OrderBy(f => f.CreatedUtc)
            .ToListAsync(ct);
        if (fills.Count == 0)
            return 0;

        var names = fills.Select(f => f.TypeName).Distinct().ToList();
        // Tracked, so the changes Fill makes are written by the SaveChangesAsync below.
        var types = await db.AircraftTypes
            .Where(t => names.Contains(t.JetCardName))
            .ToDictionaryAsync(t => t.JetCardName, ct);

        var applied = 0;
        foreach (var fill in fills)
        {
            if (types.TryGetValue(fill.TypeName, out var type) && Fill(type, fill))
                applied++;
        }

        await db.SaveChangesAsync(ct);
        return applied;
    }

    /// <summary>Sets a figure the type lacks; one it already has is left alone.</summary>
    public static bool Fill(AircraftType type, TypeFigureFill fill)
    {
        if (ModelFigureRules.TypeValue(type, fill.Field).HasValue)
            return false;

        // Each filled figure also records the fill's mark: fuel in Sources joined by " | ",
        // weights in WeightsSource joined by "; ".
        switch (fill.Field)
        {
            case ModelFigure.FuelCapacityUsGal:
                type.FuelCapacityUsGal = fill.Value;
                type.Sources = Join(type.Sources, fill.Mark, " | ");
                break;
            case ModelFigure.BasicOperatingWeightLb:
                type.BasicOperatingWeightLb = fill.Value;
                // Marks the filled weight as an empty weight.
                type.BasicOperatingWeightIsEmpty = true;
                type.WeightsSource = Join(type.WeightsSource, fill.Mark, "; ");
                break;
            case ModelFigure.MaxPayloadLb:
                type.MaxPayloadLb = fill.Value;
                // Marks the filled payload as including crew.
                type.MaxPayloadIncludesCrew = true;
                type.WeightsSource = Join(type.WeightsSource, fill.Mark, "; ");
                break;
            case ModelFigure.MaxZeroFuelWeightLb:
                type.MaxZeroFuelWeightLb = fill.Value;
                type.WeightsSource = Join(type.WeightsSource, fill.Mark, "; ");
                break;
            // Other fields change nothing and aren't counted.
            default:
                return false;
        }
        return true;
    }

    private static string Join(string text, string mark, string separator)
    {
        // Blank text becomes just the mark. A mark already present, matched by exact case, isn't
        // added again, so "A | B" with mark "B" stays "A | B".
        if (string.IsNullOrWhiteSpace(text))
            return mark;
        return text.Contains(mark, StringComparison.Ordinal) ? text : text + separator + mark;
    }

    /// <summary>
    /// Shared by cost and draft reading; with no naming options set, property names match
    /// case-sensitively.
    /// </summary>
    internal static readonly JsonSerializerOptions Json =
        new() { WriteIndented = false };

    /// <summary>Immutable, swapped whole.</summary>
    private sealed record Snapshot(
        int Version,
        IReadOnlyList<SimModelAlias> Aliases,
        IReadOnlyList<TypeAddition> Additions,
        IReadOnlySet<string> Aside)
    {
        /// <summary>
        /// Version zero with empty collections, so every property works before the first LoadAsync.
        /// </summary>
        public static readonly Snapshot Empty = new(0,
            Array.Empty<SimModelAlias>(),
            Array.Empty<TypeAddition>(),
            new HashSet<string>());
    }
}
