/*
 * Keeps a lock-guarded registry of the names in use, so that each generated operator or pilot name
 * is new. The name book and the region table are read from disk once, on first access. EnsureAsync
 * must run before OperatorName or PilotName, since those return null until it has loaded the held
 * sets from the save. Each draw hands the maker a test over the held sets, then adds the result to
 * the held set and to a session list that survives a later reload. Reset drops the held sets, so
 * draws return null again until the next EnsureAsync.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Names;

namespace BelveRo.Data;

/// <summary>
/// The working names book: the name files, the region table and the held set of names already in use.
/// </summary>
public sealed class NameRegistry(
    IDbContextFactory<SaveDbContext> saveFactory,
    CharterDataFiles files,
    NameOptions options,
    ILogger<NameRegistry> logger)
{
    /// <summary>
    /// Guards every read and write of the fields below. The lazy getters, the draws and the set
    /// swaps all enter it, but never across an await.
    /// </summary>
    readonly Lock _gate = new();

    // One Ensure at a time: the load is awaited, and without this two concurrent callers could pass its check together
    // and both load into the sets below.
    readonly SemaphoreSlim _load = new(1, 1);

    NameMaker? _maker;
    /// <summary>
    /// Set before the read is tried, so a missing or broken file is attempted only once, and later
    /// calls return the null maker without retrying.
    /// </summary>
    bool _bookRead;
    IReadOnlyDictionary<string, Region>? _regions;

    // The held set: every name anything holds, keyed by NameKeys.Of. Null until the save is read (EnsureAsync).
    HashSet<string>? _operators;
    HashSet<string>? _crew;

    // Company names: held against operators, never checked for a pilot.
    HashSet<string>? _companies;

    // This session's draws, by kind: they're already folded in above, but a later Ensure re-reads the save (which may not yet hold them) and
    // would lose them, so Ensure folds these back in.
    readonly HashSet<string> _givenOperators = new(StringComparer.Ordinal);

    /// <summary>
    /// Pilot names given this session. Like _givenOperators, nothing here ever clears it, not even
    /// Reset.
    /// </summary>
    readonly HashSet<string> _givenCrew = new(StringComparer.Ordinal);

    /// <summary>
    /// Whether names are synthesized: the settings allow it and the name files were read.
    /// </summary>
    public bool On => options.Enabled && Maker is not null;

    /// <summary>
    /// The settings (the configuration section).
    /// </summary>
    public NameOptions Options => options;

    /// <summary>
    /// The synthesis - the name book parsed once and the settings to draw with; <see langword="null" /> when the name files are absent or
    /// couldn't be read.
    /// </summary>
    public NameMaker? Maker
    {
        get
        {
            // The lock is held across the file read, so two first callers can't both parse the
            // book.
            using var _ = _gate.EnterScope();
            if (_bookRead)
            {
                return _maker;
            }

            _bookRead = true;
            try
            {
                var culturesPath = files.NameCulturesJson;
                // Both files must exist; if either is missing, no maker is built and On stays
                // false.
                if (culturesPath is { } path && File.Exists(path) && File.Exists(files.ClientNamesJson))
                {
                    _maker = new(NameBook.Parse(File.ReadAllText(files.ClientNamesJson), File.ReadAllText(path)), options);
                }
            }
            catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException or KeyNotFoundException or InvalidOperationException)
            {
                // A bad file is logged, never allowed to break startup.
                logger.LogError(ex, "The name cultures couldn't be read: new operators and pilots are named as before");
            }

            // Null here when a file was missing or the catch ran. Exceptions of other types
            // propagate, but _bookRead is already true, so the next call returns null without
            // retrying.
            return _maker;
        }
    }

    /// <summary>
    /// The regions, by id, read once from the regions table via the tier rules. Empty when there's no table.
    /// </summary>
    public IReadOnlyDictionary<string, Region> Regions
    {
        get
        {
            using var _ = _gate.EnterScope();
            if (_regions is not null)
            {
                return _regions;
            }

            // With no configured path or no file, an empty table is cached, so the file isn't
            // looked for again.
            if (files.RegionsCsv is not { } path || !File.Exists(path))
            {
                return _regions = new Dictionary<string, Region>();
            }

            using var reader = new StreamReader(path);
            // Ids are matched ordinally. If ToDictionary throws on a duplicate id, _regions stays
            // null and the next access reads the file again.
            return _regions = AirportTierRules.ParseRegions(reader).ToDictionary(x => x.Id, StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// The culture mix a name drawn for a region and a home ICAO takes. Null-safe on the region: a region not on the table falls back to
    /// no country and, without an ICAO, no airport.
    /// </summary>
    public CultureMix MixFor(string regionId, string? icao)
    {
        // A null or empty id, or one not on the table, gives a null region. For example,
        // MixFor("", "ABCD") passes no country and ABCD, while MixFor("", null) passes neither.
        var region = regionId is { Length: > 0 } && Regions.TryGetValue(regionId, out var hit) ? hit : null;
        // An explicit ICAO wins over the region's first airport.
        return Maker.Book.MixFor(regionId, region?.Country, icao ?? region?.FirstAirport);
    }

    /// <summary>
    /// Reads the held names from the save the first time they're needed; once they're held, a later call only re-reads the company names.
    /// Does nothing when <see cref="On" /> is off.
    /// </summary>
    /// <param name="ct">Cancels the wait and the reads.</param>
    public async Task EnsureAsync(CancellationToken ct = default)
    {
        if (!On)
        {
            return;
        }

        // A cancelled wait throws before the try, so Release is reached only by a caller that
        // acquired the semaphore.
        await _load.WaitAsync(ct);
        try
        {
            // Never tracked, and past the company filter: a retired company's name and a deleted crew member's are as held as an active one's.
            if (_operators is not null)
            {
                // Already loaded: the operator and crew sets keep what draws added to them, and
                // only the company set is replaced with a fresh read.
                await using var dbCompanies = await saveFactory.CreateDbContextAsync(ct);
                var companies = await dbCompanies.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Select(c => c.Name)
                    .ToListAsync(ct);
                // The gate is entered only after the awaits, so each draw sees either the old set
                // or the new one, whole.
                using var __ = _gate.EnterScope();
                _companies = companies.Select(NameKeys.Of).ToHashSet(StringComparer.Ordinal);
            }
            else
            {
                await using var db = await saveFactory.CreateDbContextAsync(ct);
                var operators = await db.Operators.AsNoTracking().Select(o => o.Name).ToListAsync(ct);
                // Former operator names are held too, so an operator's old name isn't drawn again
                // for someone else.
                operators.AddRange(await db.OperatorFormerNames.AsNoTracking().Select(f => f.Name).ToListAsync(ct));
                var crew = await db.Crew.IgnoreQueryFilters(["Company"]).AsNoTracking().Select(c => c.Name).ToListAsync(ct);
                var companies = await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking().Select(c => c.Name).ToListAsync(ct);
                using var __ = _gate.EnterScope();
                _crew = crew.Select(NameKeys.Of).ToHashSet(StringComparer.Ordinal);
                _crew.UnionWith(_givenCrew); // this session's pilots, not yet in the save
                _companies = companies.Select(NameKeys.Of).ToHashSet(StringComparer.Ordinal);
                // Names that map to the same key count as one name, whatever their spelling.
                _operators = operators.Select(NameKeys.Of).ToHashSet(StringComparer.Ordinal);
                _operators.UnionWith(_givenOperators); // and this session's operators
            }
        }
        finally
        {
            _load.Release();
        }
    }

    /// <summary>
    /// An operator's name, drawn deterministically from its id, region and home base: null when <see cref="On" /> is off or before
    /// <see cref="EnsureAsync" /> has run - the caller keeps the old draw either way. Holds the name into <see cref="_operators" />.
    /// </summary>
    /// <param name="places">The operator's places, home first.</param>
    public string? OperatorName(string regionId, string? homeIcao, Guid id, IEnumerable<string> places)
    {
        if (!On)
        {
            return null;
        }

        // _operators is null both before the first EnsureAsync and after Reset; either case logs
        // this warning.
        if (_operators is null)
        {
            logger.LogWarning("An operator was named before the held names were read (or after a reset): it takes the old draw");

            return null;
        }

        // Computed before entering the gate; Regions and Maker enter it on their own.
        var mix = MixFor(regionId, homeIcao);
        using var _ = _gate.EnterScope();
        // The draw key is the id in 32-digit form with no hyphens, prefixed with operator:, so the
        // same id, mix and places draw the same way. A candidate is refused if an operator or a
        // company holds its key.
        var name = Maker.Operator(mix, [.. places], $"operator:{id:N}", key => _operators.Contains(key) || _companies.Contains(key)).Name;
        // Added under the same gate as the check, so no later draw this session can return it.
        _operators.Add(NameKeys.Of(name));
        // Also kept so that EnsureAsync can fold it back in after a reload.
        _givenOperators.Add(NameKeys.Of(name));
        return name;
    }

    /// <summary>
    /// A pilot's name, drawn deterministically from their id, region and home base: null when <see cref="On" /> is off or before
    /// <see cref="EnsureAsync" /> has run - the caller keeps drawing from the old list either way. Holds the name into <see cref="_crew" />.
    /// </summary>
    public string? PilotName(string regionId, string? homeIcao, Guid id)
    {
        if (!On)
        {
            return null;
        }

        if (_crew is null)
        {
            logger.LogWarning("A pilot was named before the held names were read (or after a reset): they take the old draw");

            return null;
        }

        var mix = MixFor(regionId, homeIcao);
        using var _ = _gate.EnterScope();
        // Checked against crew names only, so a pilot may share a name with an operator or a
        // company.
        var name = Maker.Person(mix, $"pilot:{id:N}", _crew.Contains).Name;
        _crew.Add(NameKeys.Of(name));
        _givenCrew.Add(NameKeys.Of(name));
        return name;
    }

    /// <summary>
    /// A name for a fictive airport's person: null when <see cref="On" /> is off - the caller keeps its old draw. The name avoids what
    /// <paramref name="isTaken" /> reports and the held crew names, and isn't held here.
    /// </summary>
    /// <param name="key">The deterministic key the draw is made from.</param>
    public string? PersonName(string regionId, string icao, string key, Func<string, bool> isTaken)
    {
        if (!On)
        {
            return null;
        }

        var mix = MixFor(regionId, icao);
        using var _ = _gate.EnterScope();
        // Before EnsureAsync, crew is null and only isTaken applies. The result is added to no
        // set, so the registry is left unchanged.
        return Maker.Person(mix, key, key1 => isTaken(key1) || (_crew?.Contains(key1) ?? false)).Name;
    }

    /// <summary>
    /// Holds existing names for the next draws. <paramref name="kind" /> is <c>operator</c> (the operators' set) or anything else (the crew's);
    /// does nothing before the held names were read.
    /// </summary>
    public void Hold(string kind, IEnumerable<string> names)
    {
        using var _ = _gate.EnterScope();
        // Any kind other than the exact, case-sensitive "operator" goes to the crew set; for
        // example, "Operator" holds into crew.
        var holding = kind == "operator" ? _operators : _crew;
        if (holding is null)
        {
            return;
        }

        foreach (var name in names)
        {
            // Unlike drawn names, held names aren't added to the session lists, so after Reset and
            // a reload they're held again only if the save has them.
            holding.Add(NameKeys.Of(name));
        }
    }

    // Whether a failed save broke the unique name key of the crew or the operators.
    public static bool IsNameClash(DbUpdateException ex)
    {
        // Searches the inner exception's message when there is one, otherwise the outer message.
        var message = (ex.InnerException?.Message) ?? ex.Message;
        // Matches either the index name or the table.column form of the crew and operator name
        // keys; any other failure returns false.
        return message.Contains("IX_Crew_NameKey", StringComparison.Ordinal) ||
               message.Contains("IX_Operators_NameKey", StringComparison.Ordinal) ||
               message.Contains("Crew.NameKey", StringComparison.Ordinal) ||
               message.Contains("Operators.NameKey", StringComparison.Ordinal);
    }

    /// <summary>
    /// Forgets the held names for a new world, leaving the name book alone.
    /// </summary>
    public void Reset()
    {
        using var _ = _gate.EnterScope();
        _operators = null;
        _crew = null;
        // The name book, the regions and the session lists stay, so the next EnsureAsync folds
        // this session's draws into the new world's sets.
        _companies = null;
    }
}
