/*
 * Keeps the charter payout rates and the freelance pilot share adjustable at run time, with stored
 * overrides layered over the configured options. The first call to Defaults snapshots the
 * configured numbers before anything mutates them. ApplyAsync then pushes stored rows into the
 * live options objects. SetAsync writes or removes a row first and then changes the live value,
 * and Values reports each knob against the snapshot.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

// The live economy tuning. It starts from what the config says (appsettings, or a deployment's
// own config) and then a stored override is read on top — so a value adjusted at run time
// survives a restart, and nobody has to redeploy to turn the economy.
public sealed class Tuning {
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly EconomyOptions _economy;
    private readonly CharterOptions _charters;
    private readonly TimeProvider? _time;

    // The starting numbers, read off the configuration at first use and never written back,
    // so "defaults" means what the deployment asked for rather than what the tuning last set.
    // A tuning change mutates the options object itself, so this dictionary is the one lasting
    // record of what the config said.
    private readonly object _gate = new();
    private Dictionary<string, decimal>? _defaults;

    public Tuning(
        IDbContextFactory<WorldDbContext> worldFactory,
        EconomyOptions economy,
        CharterOptions charters,
        TimeProvider? time = null)
    {
        _worldFactory = worldFactory;
        _economy = economy;
        _charters = charters;
        _time = time;
    }

    /// <summary>
    /// Rebuilt on every call, with closures that read and write the live option objects directly.
    /// Rate knobs are ordered by their current rate, so their order can shift after a tune.
    /// </summary>
    private IReadOnlyList<Knob> Knobs() =>
    [
        .. _economy.CharterRatesPerHour.Keys
            .OrderBy(k => _economy.CharterRatesPerHour[k])
            .Select(k => new Knob(
                $"CharterRatesPerHour:{k}",
                "Reference payout per flight hour",
                ClassProfiles.DisplayName(ClassProfiles.FromRateKey(k)),
                () => _economy.CharterRatesPerHour[k],
                value => _economy.CharterRatesPerHour[k] = value,
                100m, 250000m)),

        // The pilot's share of a freelance flight.
        new Knob(
            "Freelance:PilotSharePercent",
            "Freelance", "The pilot's share of a freelance charter (%)",
            () => _charters.Freelance.PilotSharePercent, value => _charters.Freelance.PilotSharePercent = value,
            1m, 100m),
    ];

    private Dictionary<string, decimal> Defaults()
    {
        // The lock ensures that concurrent first callers share one snapshot, and ??= means it is
        // only ever taken once.
        lock (_gate)
            return _defaults ??= Knobs().ToDictionary(k => k.Key, k => k.Get());
    }

    /// <summary>
    /// Puts the stored overrides into the options, over whatever configuration said. Called
    /// once at start-up, after the database is at the current level.
    /// </summary>
    public async Task<int> ApplyAsync(CancellationToken ct = default)
    {
        // This has to run before any override is set, or the snapshot would record overridden
        // values as the defaults.
        Defaults();

        await using var db = await _worldFactory.CreateDbContextAsync(ct);
        var overrides = await db.TuningOverrides.AsNoTracking().ToListAsync(ct);
        var knobs = Knobs().ToDictionary(k => k.Key);

        // Stored keys with no matching knob are skipped, and values are clamped into range. A
        // stored rate of 300000 is applied as 250000. The returned count still includes skipped
        // rows.
        foreach (var stored in overrides)
            if (knobs.TryGetValue(stored.Key, out var knob))
                knob.Set(Math.Clamp(stored.Value, knob.Min, knob.Max));

        return overrides.Count;
    }

    public IReadOnlyList<TuningValue> Values()
    {
        var defaults = Defaults();
        // The overridden flag compares against the snapshot, so a value tuned back to exactly its
        // default reads as not overridden.
        return Knobs().Select(k => new TuningValue(
            k.Key, k.Group, k.Label, k.Get(), defaults[k.Key],
            k.Get() != defaults[k.Key], k.Min, k.Max)).ToList();
    }

    /// <summary>
    /// Sets one value and puts it into effect at once.<br/>
    /// A <c>null</c> value clears the override, putting the knob back to what configuration
    /// said — so a tune can be undone without knowing what the original number was. <c>key</c>
    /// needs to be one of <see cref="Values"/>' keys, <c>value</c> inside the knob's own range;
    /// otherwise this throws.
    /// </summary>
    public async Task<TuningValue> SetAsync(string key, decimal? value, CancellationToken ct = default)
    {
        var defaults = Defaults();
        var knob = Knobs().FirstOrDefault(k => k.Key == key)
                   ?? throw new KeyNotFoundException($"There's no tuning value called {key}.");

        // A null value skips the range check, because it means the default should be restored.
        if (value.HasValue && (value.Value < knob.Min || value.Value > knob.Max))
            throw new ArgumentOutOfRangeException(nameof(value),
                $"{knob.Label} goes from {knob.Min:N0} to {knob.Max:N0}.");

        await using (var db = await _worldFactory.CreateDbContextAsync(ct))
        {
            // SingleOrDefaultAsync throws if more than one row has this key.
            var row = await db.TuningOverrides.SingleOrDefaultAsync(r => r.Key == key, ct);

            // Back at the configured default means there's nothing to store.
            if (value is null || value == defaults[key])
            {
                // Removing the row means ApplyAsync at start-up leaves the configured value in
                // place.
                if (row is not null) db.TuningOverrides.Remove(row);
            }
            else if (row is null)
                db.TuningOverrides.Add(new TuningOverride { Key = key, Value = value.Value, UpdatedUtc = Now });
            else
                (row.Value, row.UpdatedUtc) = (value.Value, Now);

            // The save happens before the live value changes, so if it throws, the running value
            // and the stored value stay in step.
            await db.SaveChangesAsync(ct);
        }

        // With null this restores the snapshot value. For example, a rate configured at 1200 and
        // tuned to 1500 goes back to 1200.
        knob.Set(value ?? defaults[key]);

        // The value as it stands afterwards, so the caller has the range and the default as well.
        return Values().Single(t => t.Key == key);
    }

    /// <summary>The current UTC time, from the injected clock or the system clock.</summary>
    private DateTime Now => (_time ?? TimeProvider.System).GetUtcNow().UtcDateTime;

    /// <summary>
    /// Min and Max are enforced by SetAsync and used for clamping in ApplyAsync. Get and Set act on
    /// the shared options objects, not on a copy.
    /// </summary>
    private sealed record Knob(
        string Key, string Group, string Label,
        Func<decimal> Get, Action<decimal> Set,
        decimal Min, decimal Max);
}
