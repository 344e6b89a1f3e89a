/*
 * Turns a request string into one operator's brief page. The string is read as an operator id,
 * then as an exact name, then through a former-name key, and the candidates go to
 * OperatorPages.Pick. The viewer-independent part is built by WorldPartAsync and cached per
 * operator id until its Until time passes. A signed-in viewer then gets a copy of that cached
 * profile with their own tenders, area bookings, merged news and standing card added.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Names;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class OperatorService : IOperatorService
{
    public async Task<OperatorProfile?> ProfileAsync(
        string nameOrId, CancellationToken ct = default)
    {
        // A null argument becomes empty, so null, empty and whitespace-only input all return null
        // before the viewer is looked up or the database is touched.
        nameOrId = (nameOrId ?? "").Trim();
        if (nameOrId.Length == 0)
            return null;
        var (viewer, viewerRegion) = await ViewerAsync(ct);

        // Resolve who is meant: by id, else by an exact name (several operators can
        // share a name), else by a former name, so the brief finds a company under a
        // name it once flew.
        Operator? op;
        List<Operator> matches;
        await using (var db = await saveFactory.CreateDbContextAsync(ct))
        {
            if (Guid.TryParse(nameOrId, out var id))
            {
                op = await db.Operators.AsNoTracking()
                    .Include(o => o.Fleet)
                    .FirstOrDefaultAsync(o => o.Id == id, ct);
                if (op is null)
                    return null;
                // In the id path, op is the exact operator asked for, not chosen by Pick, but
                // matches still holds every operator sharing its name (op included), because
                // WorldPartAsync receives them.
                var name = op.Name;
                matches = await db.Operators.AsNoTracking()
                    .Include(o => o.Fleet)
                    .Where(o => o.Name == name)
                    .ToListAsync(ct);
            }
            else
            {
                matches = await db.Operators.AsNoTracking()
                    .Include(o => o.Fleet)
                    .Where(o => o.Name.ToLower() == nameOrId.ToLower())
                    .ToListAsync(ct);
                if (matches.Count == 0)
                {
                    // The former-name table is queried only when the key is non-empty; otherwise
                    // matches stays empty when it reaches Pick.
                    var key = NameKeys.Of(nameOrId);
                    if (key is { Length: > 0 })
                    {
                        var was = await db.OperatorFormerNames.AsNoTracking()
                            .Where(f => f.NameKey == key)
                            .Select(f => f.OperatorId)
                            .ToListAsync(ct);
                        if (was.Count > 0)
                            matches = await db.Operators.AsNoTracking()
                                .Include(o => o.Fleet)
                                .Where(o => was.Contains(o.Id))
                                .ToListAsync(ct);
                    }
                }
                op = OperatorPages.Pick(matches, o => o.Name, o => o.RegionId != null,
                    o => o.Fleet.Count, viewerRegion);
            }
        }
        if (op is null)
            return null;

        // An entry whose Until equals Now counts as expired. The entry is shared by all viewers,
        // so only viewer-independent data may go into it.
        if (!_profiles.TryGetValue(op.Id, out var kept) || kept.Until <= Now)
        {
            kept = await BuildAsync(op, matches, ct);
            _profiles[op.Id] = kept;
        }

        // An unsigned-in viewer gets the shared profile as it is.
        if (viewer is null)
            return kept.Profile;

        // Tenders: the viewer's own pitches for this operator.
        var tenders = await TendersAsync(viewer.Id, op.Id, ct);

        // Bookings in the viewer's area, taken from the kept entries.
        var fromArea = viewerRegion is null
            ? new List<OperatorBooking>()
            : kept.Bookings.Where(b => b.Item1 == viewerRegion).Select(b => b.Item2).ToList();

        // News: the profile's own lines together with the viewer's, newest first.
        var own = await OwnNewsAsync(viewer.Id, [op.Name, .. kept.FormerNames], ct);
        // Math.Max keeps at least one news line: a NewsLines setting of 0 or -3 still takes 1.
        var news = kept.Profile.News.Concat(own)
            .OrderByDescending(n => n.AtUtc)
            .Take(Math.Max(1, options.Pages.NewsLines))
            .ToList();

        // The with expression builds a new profile, so these fields and the Standing assignment
        // below leave the cached kept.Profile unchanged for other viewers.
        var profile = kept.Profile with
        {
            Tenders = tenders,
            InYourRegion = fromArea,
            InYourRegionIsHome = viewerRegion is not null && op.RegionId == viewerRegion,
            News = news,
            Standing = await StandingCardAsync(viewer.Id, op.Id, ct)
        };
        return profile;
    }
}
