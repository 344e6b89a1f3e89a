/*
 * Keeps one standing row per company and operator, plus a log of scored events, and moves both
 * through the pure rules in OperatorRelations. Reads fade the stored score to the asked time
 * without writing it back. RecordAsync and TakeBackAsync change rows and add events in the
 * caller's context but never save, so the caller must call SaveChanges. Because several steps may
 * run before that save, every lookup checks the context's unsaved Local entries as well as the
 * database. PassAsync opens its own context, fades rows, books tenancy events through RecordAsync
 * and saves once at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// Tier changes reach the news feed only when a Newswire is given; without one they are still
/// written to the row.
/// </summary>
public sealed class OperatorRelationStore(
    IDbContextFactory<SaveDbContext> saveFactory,
    OperatorOptions options, System.TimeProvider time,
    ILogger<OperatorRelationStore> logger, Newswire? newswire = null)
{
    /// <summary>
    /// Reads options.Relations on every access, so each call sees the options object's current
    /// value.
    /// </summary>
    private RelationOptions O => options.Relations;
    public bool Enabled => O.Enabled;
    public RelationOptions Options => O;

    /// <summary>
    /// Drops only the query filter named Company so rows of any company can be reached; every query
    /// below then filters on the ids it is given.
    /// </summary>
    private static IQueryable<OperatorRelationEvent> Events(SaveDbContext db) =>
        db.OperatorRelationEvents.IgnoreQueryFilters(["Company"]);
    private static IQueryable<OperatorRelation> Rows(SaveDbContext db) =>
        db.OperatorRelations.IgnoreQueryFilters(["Company"]);

    /// <summary>
    /// Gives a neutral view when relations are disabled or no row exists yet; otherwise the stored
    /// score is faded to now, and the row itself is not changed.
    /// </summary>
    public async Task<RelationView> OfAsync(
        SaveDbContext db, Guid companyId, Guid operatorId, DateTime now,
        CancellationToken ct = default)
    {
        if (!O.Enabled) return RelationView.Neutral(companyId, operatorId);
        var row = await RowAsync(db, companyId, operatorId, ct);
        return row is null ? RelationView.Neutral(companyId, operatorId)
            : View(row, now);
    }

    public async Task<IReadOnlyDictionary<Guid, RelationView>> ForCompanyAsync(
        SaveDbContext db, Guid companyId, DateTime now,
        CancellationToken ct = default)
    {
        if (!O.Enabled)
            return new Dictionary<Guid, RelationView>();
        // local first: a same-week reply must read the score it just
        // wrote, not the pre-reply row the database still holds
        var rows = await Rows(db).Where(r => r.CompanyId == companyId)
            .ToListAsync(ct);
        // Adds rows created in this context but not yet saved; rows already returned by the query
        // are skipped by Id so none appears twice.
        foreach (var local in db.OperatorRelations.Local.Where(r =>
            r.CompanyId == companyId
            && rows.All(x => x.Id != r.Id)))
            rows.Add(local);
        // Keyed by operator, so the dictionary build throws if two rows share one company and
        // operator.
        return rows.ToDictionary(r => r.OperatorId, r => View(r, now));
    }

    public async Task<IReadOnlyDictionary<Guid, RelationView>> ForOperatorAsync(
        SaveDbContext db, Guid operatorId, DateTime now,
        CancellationToken ct = default)
    {
        if (!O.Enabled)
            return new Dictionary<Guid, RelationView>();
        var rows = await Rows(db).Where(r => r.OperatorId == operatorId)
            .ToListAsync(ct);
        foreach (var local in db.OperatorRelations.Local.Where(r =>
            r.OperatorId == operatorId && rows.All(x => x.Id != r.Id)))
            rows.Add(local);
        return rows.ToDictionary(r => r.CompanyId, r => View(r, now));
    }

    /// <summary>
    /// Untracked and newest first: with RecordDays 30, only events from the last 30 days are
    /// returned, and at most RecordRows of them.
    /// </summary>
    public async Task<IReadOnlyList<OperatorRelationEvent>> RecordRowsAsync(
        SaveDbContext db, Guid companyId, Guid operatorId, DateTime now,
        CancellationToken ct = default)
    {
        if (!O.Enabled) return [];
        var from = now.AddDays(-O.RecordDays);
        return await Events(db).AsNoTracking()
            .Where(e => e.CompanyId == companyId
                && e.OperatorId == operatorId && e.AtUtc >= from)
            .OrderByDescending(e => e.AtUtc).Take(O.RecordRows)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Book a standing event for one line: dedup on (company, operator,
    /// kind, ref), apply the diminishing returns, move the row, write the
    /// record, post the standing line when a tier is crossed.
    /// </summary>
    public async Task<RelationChange?> RecordAsync(
        SaveDbContext db, Guid companyId, Guid operatorId, string kind,
        string refId, string line, DateTime now, bool toldAhead = false,
        CancellationToken ct = default)
    {
        if (!O.Enabled) return null;
        // An unknown kind changes nothing and gives null, the same as a duplicate.
        if (!RelationKinds.All.Contains(kind))
        {
            logger.LogWarning(
                "A standing event of no known kind was dropped ({Kind}, {RefId})",
                kind, refId);
            return null;
        }
        // The ref is cut before the duplicate check so it matches the stored form; two refs that
        // share their first 64 characters count as the same line.
        refId = Cut(refId, 64);
        // Checks unsaved events first, then saved ones, so a second call before the save is caught
        // as well.
        if (db.OperatorRelationEvents.Local.Any(e => e.CompanyId == companyId
            && e.OperatorId == operatorId && e.Kind == kind
            && e.RefId == refId)
            || await Events(db).AnyAsync(e => e.CompanyId == companyId
                && e.OperatorId == operatorId && e.Kind == kind
                && e.RefId == refId, ct))
            return null; // an overlapping pass already booked this line
        // A missing operator gives null with nothing written, and no row is created.
        var op = db.Operators.Local.FirstOrDefault(o => o.Id == operatorId)
            ?? await db.Operators.AsNoTracking()
                .FirstOrDefaultAsync(o => o.Id == operatorId, ct);
        if (op is null) return null;
        // The window is open at its start: an event exactly CapWindow old no longer counts toward
        // the cap.
        var from = now - OperatorRelations.CapWindow;
        // local first, as ForCompanyAsync does: two lines of the same
        // kind in one week must cap against the first one's write,
        // which has not reached the database yet
        var inWindow = (await Events(db).AsNoTracking()
            .Where(e => e.CompanyId == companyId
                && e.OperatorId == operatorId && e.AtUtc > from)
            .Select(e => new { e.Id, e.Kind, e.Points, e.AtUtc })
            .ToListAsync(ct))
            .Select(e => (e.Id, e.Kind, e.Points, e.AtUtc)).ToList();
        foreach (var e in db.OperatorRelationEvents.Local.Where(e =>
            e.CompanyId == companyId && e.OperatorId == operatorId
            && e.AtUtc > from && inWindow.All(w => w.Id != e.Id)))
            inWindow.Add((e.Id, e.Kind, e.Points, e.AtUtc));
        // The base points come from the kind and the toldAhead flag; Capped then cuts them by what
        // events of this kind already counted in the window.
        var points = OperatorRelations.PointsFor(kind, O, toldAhead);
        var counted = OperatorRelations.Capped(kind, points,
            OperatorRelations.CountedInWindow(kind,
                inWindow.Select(w => (w.Kind, w.Points, w.AtUtc)), now, O), O);
        var row = await RowAsync(db, companyId, operatorId, ct);
        // A first event for the pair starts from a neutral row whose score time is now.
        if (row is null)
        {
            row = new OperatorRelation
            {
                CompanyId = companyId, OperatorId = operatorId,
                ScoreUtc = now, Standing = RelationStanding.Neutral
            };
            db.OperatorRelations.Add(row);
        }
        var before = State(row);
        // Apply returns the new state along with the points that really moved, which may differ
        // from counted.
        var change = OperatorRelations.Apply(before, kind, counted, now, O);
        Write(row, change.State);
        row.LastEventUtc = now;
        // The event keeps change.Counted rather than the raw points, so TakeBackAsync can undo
        // exactly what moved the score.
        db.OperatorRelationEvents.Add(new OperatorRelationEvent
        {
            CompanyId = companyId, OperatorId = operatorId, Kind = kind,
            Points = change.Counted, AtUtc = now, RefId = refId,
            Line = Cut(line, 240)
        });
        // A post goes out only when the tier was crossed, not on every score move.
        if (change.Changed)
            await PostChangeAsync(db, companyId, op, change.State, ct);
        return change;
    }

    /// <summary>
    /// Take the score change back when its record is taken back: the
    /// counted points are undone and a taken-back line is written.
    /// Returns the rows taken back.
    /// </summary>
    public async Task<int> TakeBackAsync(
        SaveDbContext db, Guid companyId, string refId, DateTime now,
        CancellationToken ct = default)
    {
        if (!O.Enabled) return 0;
        refId = Cut(refId, 64);
        // Finds saved events of this ref for every operator; zero-point events are skipped because
        // they have nothing to undo, and events still unsaved in this context are not found.
        var events = await Events(db).AsNoTracking()
            .Where(e => e.CompanyId == companyId && e.RefId == refId
                && e.Points != 0)
            .ToListAsync(ct);
        var taken = 0;
        foreach (var e in events)
        {
            // keyed per kind, so a record with events of several kinds
            // still takes every change back
            var back = Cut(refId + ":" + e.Kind, 64);
            // A taken-back event with the marker ref makes repeat calls no-ops: for ref "abc" and
            // kind "x" the marker is "abc:x".
            if (db.OperatorRelationEvents.Local.Any(x => x.CompanyId == companyId
                && x.OperatorId == e.OperatorId && x.Kind == "taken-back"
                && x.RefId == back)
                || await Events(db).AnyAsync(x => x.CompanyId == companyId
                && x.OperatorId == e.OperatorId && x.Kind == "taken-back"
                && x.RefId == back, ct))
                continue;
            var row = await RowAsync(db, companyId, e.OperatorId, ct);
            // Without a row there is no score to undo, so the event is skipped and not counted.
            if (row is null) continue;
            // The empty kind applies the negated points without the per-kind rules; an event that
            // added 5 now subtracts 5.
            var change = OperatorRelations.Apply(State(row), "",
                -e.Points, now, O);
            Write(row, change.State);
            // The taken-back event is stored with the words for the original kind as its line.
            db.OperatorRelationEvents.Add(new OperatorRelationEvent
            {
                CompanyId = companyId, OperatorId = e.OperatorId,
                Kind = "taken-back", Points = -e.Points, AtUtc = now,
                RefId = back,
                Line = OperatorRelations.KindWords(e.Kind)
            });
            if (change.Changed)
            {
                var op = db.Operators.Local.FirstOrDefault(o =>
                    o.Id == e.OperatorId)
                    ?? await db.Operators.AsNoTracking()
                        .FirstOrDefaultAsync(o => o.Id == e.OperatorId, ct);
                if (op is not null)
                    await PostChangeAsync(db, companyId, op, change.State, ct);
            }
            taken++;
        }
        return taken;
    }

    /// <summary>
    /// The fade and tenancy listing pass over every company, in a
    /// context of its own.
    /// </summary>
    public async Task<RelationPass> PassAsync(CancellationToken ct = default)
    {
        if (!O.Enabled) return new RelationPass(0, 0, 0);
        // One now is used for the whole pass, so every fade and event shares the same time.
        var now = time.GetUtcNow().UtcDateTime;
        var today = now.Date;
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var faded = 0; var stepped = 0; var listed = 0;
        // Only non-neutral rows whose score was last set before today's midnight are faded, so a
        // second pass on the same day finds them already done.
        var rows = await Rows(db)
            .Where(r => r.Standing != RelationStanding.Neutral
                && r.ScoreUtc < today)
            .ToListAsync(ct);
        if (rows.Count > 0)
        {
            var ids = rows.Select(r => r.OperatorId).Distinct().ToList();
            var ops = await db.Operators.AsNoTracking()
                .Where(o => ids.Contains(o.Id))
                .ToDictionaryAsync(o => o.Id, ct);
            foreach (var row in rows)
            {
                var op = ops.GetValueOrDefault(row.OperatorId);
                // Rows of missing or folded operators keep their score unfaded.
                if (op is null || op.FoldedUtc is not null) continue;
                var fade = OperatorRelations.FadeTo(State(row), now, O);
                Write(row, fade.State);
                // Counts every row whose fade was written, whether or not its tier moved.
                faded++;
                if (!fade.Changed) continue;
                stepped++;
                await PostChangeAsync(db, row.CompanyId, op, fade.State, ct);
            }
        }
        // tenancy listing, off live ownership of each operator's base FBO
        var fbos = await db.Operators.AsNoTracking()
            .Where(o => o.FoldedUtc == null && o.BaseFboId != null)
            .Select(o => new { o.Id, o.BaseFboId }).ToListAsync(ct);
        if (fbos.Count > 0)
        {
            var fboIds = fbos.Select(b => b.BaseFboId).Distinct().ToList();
            var owned = await db.OwnedFbos.AsNoTracking()
                .IgnoreQueryFilters(["Company"])
                .Where(f => f.DeletedUtc == null && fboIds.Contains(f.FboId))
                .Select(f => new { f.FboId, f.CompanyId })
                .ToListAsync(ct);
            // When more than one company owns the same FBO, the first returned owner is taken.
            var company = owned.GroupBy(f => f.FboId)
                .ToDictionary(g => g.Key, g => g.First().CompanyId);
            var since = now - OperatorRelations.CapWindow;
            foreach (var b in fbos)
            {
                if (!company.TryGetValue(b.BaseFboId!, out var companyId))
                    continue;
                // This check sees only saved events; RecordAsync below also checks this context's
                // unsaved ones.
                var already = await Events(db).AnyAsync(e =>
                    e.CompanyId == companyId && e.OperatorId == b.Id
                    && e.Kind == "fbo.tenant"
                    && e.AtUtc > since, ct);
                if (already) continue; // one tenancy line per FBO in the cap window
                // The ref joins the FBO id and the day, so a repeat on the same day is also caught
                // by RecordAsync's duplicate check.
                var change = await RecordAsync(db, companyId, b.Id,
                    "fbo.tenant",
                    $"{b.BaseFboId}:{now:yyyyMMdd}", "", now, ct: ct);
                // Null covers a disabled store, a duplicate, an unknown kind or a missing
                // operator; none of these counts as listed.
                if (change is null) continue;
                listed++;
                if (change.Changed) stepped++;
            }
        }
        // One save stores the fades, the tenancy events and any news posts together; nothing is
        // saved if an earlier step throws.
        await db.SaveChangesAsync(ct);
        return new RelationPass(faded, stepped, listed);
    }

    private async Task PostChangeAsync(SaveDbContext db, Guid companyId,
        Operator op, RelationState state, CancellationToken ct)
    {
        if (newswire is null) return;
        // Gives keys such as "standing.warned" from the lower-cased tier name.
        var tier = "standing." + state.Standing.ToString().ToLowerInvariant();
        // keyed on the change time, so a standing that moves away and
        // back again still tells each move
        var post = NewsPost.Company(companyId, tier,
            OperatorRelations.ChangeLine(op.Name, state.Standing, O),
            $"{tier}:{op.Id:N}:{state.StandingSinceUtc:yyyyMMddHHmmss}") with
        { OperatorId = op.Id, Tone = state.Standing switch
        {
            RelationStanding.Partner => "Good",
            RelationStanding.Rival => "Warn",
            _ => "Info"
        } };
        await newswire.PostAsync(db, post, ct);
    }

    /// <summary>
    /// Cuts by UTF-16 char count; text at or under max is returned unchanged.
    /// </summary>
    private static string Cut(string text, int max) =>
        text.Length <= max ? text : text[..max];

    private static async Task<OperatorRelation?> RowAsync(SaveDbContext db,
        Guid companyId, Guid operatorId, CancellationToken ct) =>
        // local first: a row added in this context and not yet saved
        // must be found
        db.OperatorRelations.Local.FirstOrDefault(r =>
            r.CompanyId == companyId && r.OperatorId == operatorId)
        ?? await Rows(db).FirstOrDefaultAsync(r =>
            r.CompanyId == companyId && r.OperatorId == operatorId, ct);

    /// <summary>
    /// When the faded score points to a tier other than the stored standing, the since time is
    /// null, because that move has not been written yet.
    /// </summary>
    private RelationView View(OperatorRelation row, DateTime now)
    {
        var score = OperatorRelations.Fade(row.Score, row.ScoreUtc, now, O);
        var tier = OperatorRelations.Tier(score, row.Standing, O);
        // A partner period in the future overrides the score tier and keeps the stored since time.
        if (row.PartnerUntilUtc > now)
            return new RelationView(row.CompanyId, row.OperatorId,
                RelationStanding.Partner, score, row.StandingSinceUtc);
        return new RelationView(row.CompanyId, row.OperatorId, tier, score,
            tier == row.Standing ? row.StandingSinceUtc : null);
    }

    /// <summary>
    /// Copies only the four scored fields; PartnerUntilUtc and LastEventUtc stay outside the rules
    /// and are set directly.
    /// </summary>
    private static RelationState State(OperatorRelation row) =>
        new(row.Score, row.ScoreUtc, row.Standing, row.StandingSinceUtc);

    /// <summary>
    /// Writes back the fields State reads, so State then Apply then Write changes nothing else on
    /// the row.
    /// </summary>
    private static void Write(OperatorRelation row, RelationState state)
    {
        row.Score = state.Score;
        row.ScoreUtc = state.ScoreUtc;
        row.Standing = state.Standing;
        row.StandingSinceUtc = state.StandingSinceUtc;
    }

    /// <summary>
    /// Partner a company and an operator until a given time: the view
    /// reads Partnered while it lasts.
    /// </summary>
    public async Task PartnerAsync(SaveDbContext db, Guid companyId,
        Guid operatorId, DateTime untilUtc, DateTime now,
        CancellationToken ct = default)
    {
        // A missing row is created neutral, as RecordAsync does; only the partner end time is set
        // here, with no news post and no save.
        var row = await RowAsync(db, companyId, operatorId, ct);
        if (row is null)
        {
            row = new OperatorRelation
            {
                CompanyId = companyId, OperatorId = operatorId,
                ScoreUtc = now, Standing = RelationStanding.Neutral
            };
            db.OperatorRelations.Add(row);
        }
        row.PartnerUntilUtc = untilUtc;
    }
}
