/*
 * Runs the freelance side of the board against one SaveDbContext: choosing the aircraft for a
 * freelance leg, topping each region up with operators, grouping away-from-home clients by the
 * region of their current airport, pruning surplus clients, and storing enriched client fields.
 * Several steps read the context's change tracker, so unsaved work from the same pass counts.
 * VisitorsByRegionAsync overlays clients moved this pass, PruneAsync spares anything tracked, and
 * SaveEnriched copies onto instances already tracked. Nothing here calls SaveChanges, so added
 * operators, removed clients and marked properties wait for the caller, while agenda entries are
 * deleted at once.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// The market's floating pool of walk-in inquiries and its fictional charter operators.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// Picks the aircraft a freelance operator puts on the leg. A <see langword="null"/>
    /// <paramref name="simOf"/> takes the first fit; otherwise the lowest class with a flyable
    /// aircraft, split between native and mirrored models by the configured share.
    /// </summary>
    private (Operator, OperatorAircraft)? GigAircraft(List<(Operator, OperatorAircraft)> fits, IReadOnlyDictionary<string, AircraftType> byName, Random random, Func<string, SimModel>? simOf)
    {
        // With no sim lookup no model can be checked, so the first candidate is taken as is; fits
        // must be non-empty or this indexing throws.
        if (simOf == null)
        {
            return fits[0];
        }
        // Classes are tried from the lowest key up, and the first class holding any flyable
        // aircraft decides. byName must contain every fit's TypeName or the lookup throws.
        foreach (var q in fits.GroupBy(x => byName[x.Item2.TypeName].Class).OrderBy(g => g.Key))
        {
            var flyable = q.Where(x => SimModels.IsFlyable(simOf(x.Item2.TypeName))).ToList();
            if (flyable.Count == 0)
            {
                continue;
            }
            var native = flyable.Where(x => SimModels.IsNative(simOf(x.Item2.TypeName))).ToList();
            var mirror = flyable.Except(native).ToList();
            // A share of zero or less ignores the split, and an empty side yields the other.
            // Otherwise native wins when a roll in [0, 100) is below the share: with share 30, a
            // draw of 0.25 gives 25, so native, and a draw of 0.5 gives 50, so mirror.
            var pool = _options.Freelance.NativeSharePercent <= 0 ? flyable : native.Count == 0 ? mirror : mirror.Count == 0 || random.NextDouble() * 100 < _options.Freelance.NativeSharePercent ? native : mirror;
            return pool[random.Next(pool.Count)];
        }
        // Reached only when no class has a flyable aircraft.
        return null;
    }

    /// <summary>
    /// The places a brokered client calls <em>home</em> for the leg: the region's name and the
    /// home airport's municipality, without empty names or duplicates.
    /// </summary>
    internal static IReadOnlyList<string> PlacesOf(string regionName, Airport? home) => new[] { regionName, home?.Municipality }
        .OfType<string>().Where(p => p.Length > 0).Distinct(StringComparer.Ordinal).ToList();

    /// <summary>Tops one region's fleet of operators up to the configured minimum, and returns them.</summary>
    /// <param name="registrations">
    /// The save's registration marks, loaded on first need.
    /// </param>
    private async Task<List<Operator>> EnsureOperatorsAsync(SaveDbContext save, Region region, WorldGeo geo, Dictionary<string, List<Operator>> opsByRegion, OperatorFactory factory, IReadOnlyList<AircraftType> fleetTypes, Func<Task<HashSet<string>>> registrations, Func<string, SimModel>? simOf)
    {
        // The list is stored in the map before any return, so later calls for the region share it
        // and see operators appended below.
        if (!opsByRegion.TryGetValue(region.Id, out var ops))
        {
            opsByRegion[region.Id] = ops = new List<Operator>();
        }
        // Only airports present in geo.Usable can serve as homes.
        var homes = region.Airports.Where(geo.Usable.ContainsKey).ToList();
        // In both cases the registrations loader is never invoked.
        if (ops.Count >= _options.Freelance.OperatorsPerRegion || homes.Count == 0)
        {
            return ops;
        }
        var taken = await registrations();
        var created = new List<Operator>();
        // Counts up from the current size: with a minimum of 5 and 2 operators, i runs 2, 3, 4 and
        // creates 3.
        for (var i = ops.Count; i < _options.Freelance.OperatorsPerRegion; i++)
        {
            // Every Create call gets the same taken set, loaded once per call. The sim lookup is
            // adapted to key on the type's JetCardName, and null passes through when there is
            // none.
            created.Add(factory.Create(region.Id, homes, fleetTypes, region.RegistrationPattern, taken, simOf == null ? null : t => simOf(t.JetCardName)));
        }
        if (simOf != null)
        {
            // Lean runs once over the whole new batch, after all creations.
            factory.Lean(created, fleetTypes, t => simOf(t.JetCardName));
        }
        // Added both to the context for the caller's save and to the cached list, so the map shows
        // the new operators.
        save.Operators.AddRange(created);
        ops.AddRange(created);
        return ops;
    }

    /// <summary>
    /// The clients away from home and outside their own region's airports, by the region they
    /// are currently in.
    /// </summary>
    private async Task<Dictionary<string, List<Client>>> VisitorsByRegionAsync(SaveDbContext save, IReadOnlyList<Region> regions, IReadOnlyDictionary<string, IReadOnlySet<string>> airportsOf, IReadOnlyDictionary<Guid, Client> moved, CancellationToken ct)
    {
        // Clients moved this pass are not saved yet, so their tracked versions replace the stored rows.
        var fleshed = (await save.Clients.AsNoTracking().Where(c => c.CurrentIcao != c.HomeIcao).ToListAsync(ct)).ToDictionary(c => c.Id);
        foreach (var c in moved.Values)
        {
            fleshed[c.Id] = c;
        }
        // Airport codes match case-insensitively; if an airport belongs to several regions, TryAdd
        // keeps the first region in list order.
        var listing = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var region in regions)
        {
            foreach (var icao in airportsOf[region.Id])
            {
                listing.TryAdd(icao, region.Id);
            }
        }
        var byRegion = new Dictionary<string, List<Client>>();
        // The away-from-home test is repeated because the moved clients overlaid above bypassed
        // the query's filter; clients with no current airport are skipped.
        foreach (var x in fleshed.Values.Where(c => c.CurrentIcao != c.HomeIcao && c.CurrentIcao.Length > 0))
        {
            // If the client's RegionId is missing from airportsOf, this check is skipped and the
            // client can still be listed.
            if (airportsOf.TryGetValue(x.RegionId, out var own) && own.Contains(x.CurrentIcao))
            {
                continue;
            }
            // Unlisted airports fall back to NearestRegionAsync, awaited once per such client; a
            // null result drops the client.
            var key = listing.TryGetValue(x.CurrentIcao, out var known) ? known : (await NearestRegionAsync(x.CurrentIcao, ct))?.Id;
            if (key == null)
            {
                continue;
            }
            if (!byRegion.TryGetValue(key, out var roster))
            {
                byRegion[key] = roster = new List<Client>();
            }
            roster.Add(x);
        }
        return byRegion;
    }

    /// <summary>
    /// Removes the surplus clients nobody has a stake in: not touched in this pass, and with no
    /// trip, relation, pending or active project, complaint, rival offer or undercut play. Their
    /// firms lose a head, their agenda entries are deleted, and the removed clients are returned.
    /// </summary>
    internal static async Task<List<Client>> PruneAsync(SaveDbContext save, IReadOnlyList<Client> surplus, CancellationToken ct)
    {
        // Pending tracked changes are invisible to the database queries below, so anything
        // referenced in the tracker is spared first.
        var touched = TouchedClients(save);
        surplus = surplus.Where(x => !touched.Contains(x.Id)).ToList();
        if (surplus.Count == 0)
        {
            return new List<Client>();
        }
        var ids = surplus.Select(x => x.Id).ToList();
        // A single union query returns each surplus id that something still refers to. Only
        // pending or active projects keep a client.
        var kept = (await save.Trips.Where(t => t.ClientId != null && ids.Contains(t.ClientId.Value)).Select(t => t.ClientId!.Value)
            .Union(save.ClientRelations.Where(r => ids.Contains(r.ClientId)).Select(r => r.ClientId))
            .Union(save.ClientProjects.Where(p => ids.Contains(p.ClientId) && (p.Status == ProjectStatus.Planned || p.Status == ProjectStatus.Running)).Select(p => p.ClientId))
            .Union(save.ClientComplaints.Where(x => ids.Contains(x.ClientId)).Select(x => x.ClientId))
            .Union(save.RivalOffers.Where(x => ids.Contains(x.ClientId)).Select(x => x.ClientId))
            .Union(save.UndercutPlays.Where(x => ids.Contains(x.ClientId)).Select(x => x.ClientId))
            .ToListAsync(ct)).ToHashSet();
        var pruned = surplus.Where(x => !kept.Contains(x.Id)).ToList();
        if (pruned.Count == 0)
        {
            return pruned;
        }
        var gone = pruned.Select(x => x.Id).ToList();
        // Reads stored rows, without Distinct: two pruned clients of one firm give two separate -1
        // calls.
        var firms = await save.Clients.AsNoTracking().Where(c => gone.Contains(c.Id) && c.FirmId != null && c.RetiredUtc == null).Select(c => c.FirmId!.Value).ToListAsync(ct);
        foreach (var firm in firms)
        {
            await FirmPeople.AddAsync(save, firm, -1, ct);
        }
        // Executes in the database immediately, while RemoveRange below waits for the caller's
        // save.
        await save.ClientAgendaEntries.Where(e => gone.Contains(e.ClientId)).ExecuteDeleteAsync(ct);
        save.Clients.RemoveRange(pruned);
        return pruned;
    }

    /// <summary>The clients that tracked clients, agenda entries, relations, projects or trips refer to.</summary>
    private static HashSet<Guid> TouchedClients(SaveDbContext save)
    {
        // Scans every tracked entry whatever its state, including added and deleted ones.
        var touched = new HashSet<Guid>();
        foreach (var entry in save.ChangeTracker.Entries())
        {
            switch (entry.Entity)
            {
                case Client c:
                    touched.Add(c.Id);
                    break;
                case ClientAgendaEntry a:
                    touched.Add(a.ClientId);
                    break;
                case ClientRelation r:
                    touched.Add(r.ClientId);
                    break;
                case ClientProject p:
                    touched.Add(p.ClientId);
                    break;
                // The property pattern skips trips without a client id.
                case Trip { ClientId: { } id }:
                    touched.Add(id);
                    break;
            }
        }
        return touched;
    }

    /// <summary>Stores the company, profile and household of enriched clients.</summary>
    internal static void SaveEnriched(SaveDbContext save, IEnumerable<Client> enriched)
    {
        foreach (var client in enriched)
        {
            // Local.FindEntry searches only tracked instances and issues no query.
            var tracked = save.Clients.Local.FindEntry(client.Id);
            // Attaching a second instance with an already tracked key would throw, so the three
            // fields are copied onto the tracked instance instead.
            if (tracked != null && !ReferenceEquals(tracked.Entity, client))
            {
                tracked.Entity.Company = client.Company;
                tracked.Entity.Profile = client.Profile;
                tracked.Entity.Household = client.Household;
                continue;
            }
            Track(save, client);
            var entry = save.Entry(client);
            // An added client inserts every column, so its fields need no marking.
            if (entry.State == EntityState.Added)
            {
                continue;
            }
            // Marking only these three properties limits the update to their columns.
            foreach (var name in new[] { "Company", "Profile", "Household" })
            {
                entry.Property(name).IsModified = true;
            }
        }
    }

    /// <summary>
    /// Leaves entities that are already tracked in their current state, so added or modified
    /// entities are not reset.
    /// </summary>
    private static void Track<T>(SaveDbContext save, T entity) where T : class
    {
        if (save.Entry(entity).State == EntityState.Detached)
        {
            save.Attach(entity);
        }
    }

    /// <summary>
    /// Checks first without the lock, then again under it, where ??= makes ReadClientData run at
    /// most once among racing callers. Without a client pool the current field is returned without
    /// reading.
    /// </summary>
    private ClientData LoadClientData()
    {
        if (_clientData != null || !_files.HasClientPool)
        {
            return _clientData;
        }
        lock (_clientDataGate)
        {
            return _clientData ??= ReadClientData();
        }
    }
}
