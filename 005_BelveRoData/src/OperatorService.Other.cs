/*
 * Another version's OperatorService.RegionAsync and ProfileAsync (a shared operator roster read
 * through the board's world, with the company's memory of each operator), moved here from
 * OperatorService.cs; this version's region list is OperatorService.Region's and its profile
 * OperatorService.Profile's.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorService
{
    public async Task<IReadOnlyList<OperatorSummary>> RegionAsync(CancellationToken ct = default)
    {
        (Company? company, _) = await ViewerAsync(ct);
        (long Seed, OperatorRoster Roster) world = await board.WorldAsync(ct);
        // With no viewer, Guid.Empty stands for the company in the memory and ranking lookups.
        Guid viewer = company?.Id ?? Guid.Empty;

        var now = Now;
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        OperatorMemory memory = await Remembered(db, viewer, world.Roster.Operators.Select(o => o.Id).ToArray(), now, ct);
        var rows = world.Roster.Operators.ToDictionary(o => o.Id);
        // The viewer id is passed for both viewer arguments.
        return OperatorsService.Region(viewer, viewer, now, world.Seed, world.Roster, RowsById(memory, rows),
            RankingsFor(viewer, world.Roster.Operators), StandingsFor(viewer, world.Roster.Operators));
    }

    public async Task<OperatorProfile?> ProfileAsync(string nameOrId, CancellationToken ct = default)
    {
        (Company? company, _) = await ViewerAsync(ct);
        (long seed, OperatorRoster roster) = await board.WorldAsync(ct);
        Guid viewer = company?.Id ?? Guid.Empty;

        var now = Now;
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        OperatorMemory memory = await Remembered(db, viewer, roster.Operators.Select(o => o.Id).ToArray(), now, ct);
        // Null input becomes empty; when it does not parse as a Guid, id is left as Guid.Empty for
        // the roster lookup below.
        string cs = (nameOrId ?? "").Trim();

        // A saved ghost: gone from the shared feed, but still known to this company,
        // still opening its door of what it last published, and still leaving a look
        // at who they are. His history and his nicknames are his own.
        if (Guid.TryParse(cs, out Guid id))
        {
            // Only an operator this company has observed can appear as a ghost, and Ghost(now)
            // decides whether it still does.
            Operator? ghost = memory.Observed.TryGetValue(id, out OperatorRow? seen)
                ? seen.Ghost(now) : null;
            if (ghost is not null)
                return OperatorsService.Profile(viewer, viewer, now, seed, roster, ghost,
                    memory.Rows.TryGetValue(id, out OperatorRow? was) ? was : null,
                    standing: await StandingCardAsync(viewer, ghost.Id, ct), passOn?.Options);
        }

        // Operators still on the roster are matched by the raw input together with the parsed id.
        Operator? theirs = MadeFor(roster, nameOrId, id);
        if (theirs is null) return null;
        OperatorRow? row = RowsById(memory, new Dictionary<Guid, Operator> { [theirs.Id] = theirs })
            .TryGetValue(theirs.Id, out OperatorRow? fresh) ? fresh : null;

        // The operator is shown under the viewer's own nickname when memory holds one.
        Operator shown = theirs.RenameFor(viewer, memory.Nicknames, profiles);
        // Deadlines are read for every operator the company knows plus this one, keyed by callsign
        // so the profile can set rivals against each other.
        var rivals = (await TheirDeadlinesAsync(new HashSet<Guid>(memory.Known) { theirs.Id }, now, ct))
            .ToDictionary(
                t => new OperatorCallsign(new Operator(t.Owner, t.By), t.Call),
                t => (t.Register, t.Days, t.OnPace));
        return OperatorsService.Profile(viewer, viewer, now, seed, roster, shown, row,
            memory.Rows[theirs.Id], rivals, rankings?.WheresTo(viewer, theirs.Id, now),
            await StandingCardAsync(viewer, theirs.Id, ct), passOn?.Options);
    }
}
