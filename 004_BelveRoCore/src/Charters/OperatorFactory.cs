/*
 * Builds computer-run operators and later shifts the types of their aircraft. Create picks a home
 * airport and a name, then fills a fleet by drawing a class per aircraft from weighted class
 * options, with PickType choosing the airframe. PickType prefers flyable types and draws a native
 * type with the configured percent chance. Lean and Rebalance walk every operator's aircraft in
 * two passes: idle aircraft on unflyable types move to flyable ones, then idle non-native aircraft
 * move to native types until the native count reaches the target share. All random choices come
 * from the one shared Random, so a seeded instance repeats the same results.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Names;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Charters;

/// <summary>
/// Builds and resizes nonplayer operators around a player world.
/// </summary>
public sealed class OperatorFactory
{
    private readonly FreelanceOptions options;
    private readonly ClientNamePools names;
    private readonly System.Random random;

    /// <summary>Optional naming callback; a non-empty result replaces the generated name.</summary>
    public System.Func<Operator, string> Namer { get; init; }

    public OperatorFactory(FreelanceOptions options, ClientNamePools names, System.Random random)
    {
        this.options = options;
        this.names = names;
        this.random = random;
    }

    public Operator Create(
        string regionId,
        IReadOnlyList<string> homeAirports,
        IReadOnlyList<AircraftType> types,
        string registrationPattern = "N%##@@",
        ISet<string> usedRegistrations = null,
        System.Func<AircraftType, SimModel> sim = null)
    {
        // When a model lookup is given, only flyable types stay eligible; if none are flyable the
        // class weights below all drop out and the operator gets an empty fleet.
        if (sim != null)
        {
            var flyable = new List<AircraftType>();
            flyable.AddRange(types.Where(t => SimModels.IsFlyable(sim(t))));
            types = flyable;
        }
        // The randomly chosen home airport becomes both HomeIcao and every new aircraft's starting
        // location; homeAirports and CompanyPrefixes must each hold at least one entry.
        var region = homeAirports[random.Next(homeAirports.Count)];
        var suffix = options.OperatorNameSuffixes.Count > 0
            ? options.OperatorNameSuffixes[random.Next(options.OperatorNameSuffixes.Count)]
            : "Aviation";
        var op = new Operator
        {
            Name = names.CompanyPrefixes[random.Next(names.CompanyPrefixes.Count)] + " " + suffix,
            RegionId = regionId,
            HomeIcao = region,
        };
        // A null or empty result from Namer keeps the generated name and leaves NameKey as it was.
        var narrated = Namer?.Invoke(op);
        if (narrated is { Length: > 0 })
        {
            op.Name = narrated;
            op.NameKey = NameKeys.Of(narrated);
        }

        // Exactly two FleetSize entries give an inclusive range, e.g. {2, 5} calls Next(2, 6) and
        // yields 2 to 5 aircraft; any other shape gives 3.
        var count = options.FleetSize is { Length: 2 } ? random.Next(options.FleetSize[0], options.FleetSize[1] + 1) : 3;
        // Keys come from ClassProfiles.RateKey, so FleetClassWeights must use the same keys for a
        // class to be drawn.
        var byClass = types.GroupBy(t => ClassProfiles.RateKey(t.Class))
                           .ToDictionary(g => g.Key, g => g.ToList());
        // Only positive weights whose class has at least one type are kept; with none left the
        // loop adds no aircraft.
        var weights = options.FleetClassWeights
            .Where(kv => kv.Value > 0 && byClass.ContainsKey(kv.Key))
            .ToList();
        for (var aircraft = 0; aircraft < count && weights.Count > 0; aircraft++)
        {
            // Weighted draw: with weights A=3 and B=1 the point falls in [0,4); 2.5 minus 3 goes
            // negative and picks A, 3.5 survives A at 0.5 and picks B. Starting from the last key
            // covers a point that never goes negative.
            var point = random.NextDouble() * weights.Sum(kv => kv.Value);
            var cls = weights[^1].Key;
            foreach (var kv in weights)
            {
                point -= kv.Value;
                if (point < 0) { cls = kv.Key; break; }
            }
            op.Fleet.Add(new OperatorAircraft
            {
                OperatorId = op.Id,
                TypeName = PickType(byClass[cls], sim).JetCardName,
                Registration = NewRegistration(registrationPattern, usedRegistrations),
                LocationIcao = region,
            });
        }
        return op;
    }

    /// <summary>
    /// Selects the airframe for one nonplayer aircraft: a flyable type where the pool has one,
    /// and a native type with the configured native-share percent chance.
    /// </summary>
    public AircraftType PickType(IReadOnlyList<AircraftType> pool, System.Func<AircraftType, SimModel> sim)
    {
        // With no model lookup, or no flyable type in the pool, any pool entry can be returned,
        // including an unflyable one; the pool must not be empty.
        if (sim == null) return pool[random.Next(pool.Count)];
        var flyable = pool.Where(t => SimModels.IsFlyable(sim(t))).ToList();
        if (flyable.Count == 0) return pool[random.Next(pool.Count)];
        if (options.NativeSharePercent <= 0) return flyable[random.Next(flyable.Count)];
        var native = flyable.Where(t => SimModels.IsNative(sim(t))).ToList();
        var foxtrot = flyable.Where(t => !SimModels.IsNative(sim(t))).ToList();
        // Natives win when only natives exist, or when a 0–100 roll is below the share; at 30
        // percent a mixed pool gives a native about three draws in ten.
        var selected = native.Count > 0
            && (foxtrot.Count == 0 || random.NextDouble() * 100 < options.NativeSharePercent)
                ? native : foxtrot;
        return selected[random.Next(selected.Count)];
    }

    /// <summary>
    /// Passes newAirframes true, so every swapped aircraft also gets a fresh registration recorded
    /// in usedRegistrations.
    /// </summary>
    public int Rebalance(
        IReadOnlyList<Operator> operators,
        IReadOnlyDictionary<string, AircraftType> byName,
        IReadOnlyList<AircraftType> fleetTypes,
        System.Func<AircraftType, SimModel> sim,
        System.Func<OperatorAircraft, bool> idle,
        System.Action<OperatorAircraft> changing,
        string registrationPattern = "N%##@@",
        ISet<string> usedRegistrations = null) =>
        Lean(operators, byName, fleetTypes, sim, idle, changing, true, registrationPattern, usedRegistrations);

    /// <summary>
    /// Moves newly created operators toward the configured native share. Only a type still in
    /// the loaded table is chosen, and the fleet is never emptied, discarded, or grown — a
    /// replacement reuses the existing registration. Returns how many aircraft were swapped.
    /// </summary>
    public int Lean(
        IReadOnlyList<Operator> created,
        IReadOnlyList<AircraftType> fleetTypes,
        System.Func<AircraftType, SimModel> sim) =>
        Lean(created,
            fleetTypes.ToDictionary(t => t.JetCardName),
            fleetTypes, sim, a => true, _ => { }, false);

    private int Lean(
        IReadOnlyList<Operator> operators,
        IReadOnlyDictionary<string, AircraftType> byName,
        IReadOnlyList<AircraftType> fleetTypes,
        System.Func<AircraftType, SimModel> sim,
        System.Func<OperatorAircraft, bool> idle,
        System.Action<OperatorAircraft> changing,
        bool newAirframes,
        string registrationPattern = "N%##@@",
        ISet<string> usedRegistrations = null)
    {
        // Groups by the raw Class value rather than by the RateKey grouping that Create uses.
        var fleetByClass = fleetTypes.GroupBy(t => t.Class).ToDictionary(g => g.Key, g => g.ToList());
        // Aircraft whose type is missing from byName are left out of both passes and the native
        // count.
        var fleet = operators.SelectMany(o => o.Fleet).Where(a => byName.ContainsKey(a.TypeName)).ToList();
        var changed = 0;
        void Change(OperatorAircraft a, AircraftType type)
        {
            // The callback runs before TypeName and Registration change, so it still sees the
            // aircraft's old values.
            changing(a);
            a.TypeName = type.JetCardName;
            a.Registration = newAirframes ? NewRegistration(registrationPattern, usedRegistrations) : a.Registration;
            changed++;
        }

        // Idle aircraft on an unflyable type move to a flyable type of their class. After
        // that, move idle foxtrot aircraft to native types up to the configured share.
        foreach (var a in fleet.Where(a => idle(a) && !SimModels.IsFlyable(sim(byName[a.TypeName]))).ToList())
            if (fleetByClass.TryGetValue(byName[a.TypeName].Class, out var classPool)
                && classPool.Any(t => SimModels.IsFlyable(sim(t))))
                Change(a, PickType(classPool, sim));

        // Counts natives across the whole fleet, busy aircraft included, after the first pass has
        // already changed some types.
        var natives = fleet.Count(a => SimModels.IsNative(sim(byName[a.TypeName])));
        // The target rounds up: 7 aircraft at 30 percent gives 2.1, so 3 natives.
        var target = (int)System.Math.Ceiling(fleet.Count * options.NativeSharePercent / 100.0);
        // Idle non-native aircraft are shuffled by random sort keys, so which ones convert is
        // random. This pass only adds natives and never converts one back, so a fleet already at
        // or above target stays as it is.
        foreach (var a in fleet.Where(a => idle(a) && !SimModels.IsNative(sim(byName[a.TypeName]))).OrderBy(_ => random.Next()).ToList())
        {
            if (natives >= target) break;
            // An aircraft whose class has no native type is skipped, and the loop moves on to the
            // next candidate.
            if (fleetByClass.TryGetValue(byName[a.TypeName].Class, out var classPool)
                && classPool.Where(t => SimModels.IsNative(sim(t))).ToList() is { Count: > 0 } native)
            { Change(a, native[random.Next(native.Count)]); natives++; }
        }
        return changed;
    }

    private string NewRegistration(string pattern, ISet<string> used)
    {
        var registration = WorldMarket.Registration(pattern, random);
        // Regenerates while the set already holds the value, up to 1000 retries; after those the
        // last generated value is returned as it is. A successful Add records the value in the
        // caller's set, and a null set skips the check entirely.
        for (var attempt = 0; used != null && !used.Add(registration) && attempt < 1000; attempt++)
            registration = WorldMarket.Registration(pattern, random);
        return registration;
    }
}
