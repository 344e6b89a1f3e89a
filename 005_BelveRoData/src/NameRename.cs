/*
 * Renames operators and pilots across every company in a save, drawing replacement names from the
 * registry's name maker and writing each new name into every row that copies it. RunAsync takes
 * the game lock, runs the operator pass and then the pilot pass as the scope allows, and builds a
 * report from the counts and a capped sample of draws. The operator pass decides which operators
 * keep their names, draws the rest region by region with one transaction per region, and calls
 * RenameOperatorAsync to rewrite each one's dependent rows. The pilot pass loads all crew tracked,
 * renames repeated hired names and unkeyed non-hired pilots, and saves once at the end. Each pass
 * keeps its own growing set of taken name keys and hands it to every draw as its test of what is
 * in use, and nothing is written unless apply is set.
 */
using System.Text;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Fuel;
using BelveRo.Core.Names;
using BelveRo.Core.News;

namespace BelveRo.Data;

// The historical rename: every operator and pilot who still carries an old `name (n)` is
// drawn a fresh name in the culture of their home region, and keeps the old name as a former name
// (N03). It is the `--rename-operators` command's work, extracted so the run can take the
// `Company` filter off (`IgnoreQueryFilters`): which turns out to be the whole reason the names
// could not be rewritten in that tool before (rename-operators review 2, R3b/N10) — everything a
// store reads there is filtered to its one and only company, and so is everything it counts. The
// `rename-operators` tool stays as the way to re-run it by hand from any folder (R15a); the
// wizard runs it where its data can actually be reached.
//
// Rows that refer to an operator by its ID get the new name written beside it (a pass-on, a tender
// bid, a trip's `ForOperatorId`); a name typed into free text is not something a rename can find.
public sealed class NameRename
{
    /// <summary>
    /// Contexts are opened per pass and per region rather than held, so each lives only for its own
    /// unit of work.
    /// </summary>
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly NameRegistry _registry;
    private readonly TimeProvider _time;
    private readonly ILogger<NameRename> _logger;
    /// <summary>
    /// Optional; when absent, hired pilots are renamed with no news post.
    /// </summary>
    private readonly Newswire? _newswire;

    public NameRename(IDbContextFactory<SaveDbContext> saveFactory, NameRegistry registry, TimeProvider time,
        ILogger<NameRename> logger, GameLock? game = null, Newswire? newswire = null)
    {
        this._saveFactory = saveFactory;
        this._registry = registry;
        this._time = time;
        this._logger = logger;
        this._newswire = newswire;
        this._game = game ?? new GameLock();
    }

    // The confirmation a run needs before it writes anything, so that a deployment that leaves the
    // wizard running does not have a stray call rename the company's people against its will.
    public const string ConfirmWord = "RENAME";

    /// <summary>
    /// Caps the sample at three rows for each kind and culture pair, so a large save still gives a
    /// short report.
    /// </summary>
    private const int SamplePerCulture = 3;
    private readonly GameLock _game;
    // Goes through `NameRegistry.Maker` rather than asking for a `NameSetLoader` (N06): the registry
    // is the one holder of the name material (byte-identical overrides, files without comments).
    public async Task<RenameReport> RunAsync(RenameScope scope, bool apply, CancellationToken ct = default)
    {
        NameMaker? maker = this._registry.Maker;
        // Without name material the run stops before taking the lock and reports failure with zero
        // counts.
        if (maker is null)
        {
            return new RenameReport(false, 0, 0, 0, 0, 0, [], "The name cultures (data/name-cultures.json) aren't there: nothing to rename with.");
        }

        using IDisposable gameLock = await this._game.EnterAsync(ct);
        // Read once, so every former name and rename time written in this run carries the same
        // instant.
        DateTime now = this._time.GetUtcNow().UtcDateTime;
        NameOptions options = this._registry.Options;
        List<RenameRow> sample = [];
        Dictionary<string, int> perCulture = new(StringComparer.Ordinal);
        // Shared by both passes and called in dry runs too, so a dry run shows the names it would
        // give. The key joins kind and culture: a fourth "operator:X" row finds the count at 3 and
        // is dropped, while "pilot:X" is counted separately.
        Action<string, string, string, string> addSample = (kind, culture, before, after) =>
        {
            string key = kind + ":" + culture;
            if (perCulture.GetValueOrDefault(key) >= SamplePerCulture)
            {
                return;
            }
            perCulture[key] = perCulture.GetValueOrDefault(key) + 1;
            sample.Add(new RenameRow(kind, culture, before, after));
        };

        int opsRenamed;
        int opsKept;
        (int, int, int) people;
        // Picking one operator runs the operator pass even when the scope leaves operators off,
        // and always skips the pilot pass.
        try
        {
            (opsRenamed, opsKept) = (scope.Operators || scope.OnlyOperator is not null)
                ? await OperatorsAsync(maker, options, scope.OnlyOperator, apply, now, addSample, ct)
                : (0, 0);

            people = (scope.Pilots && scope.OnlyOperator is null)
                ? await PilotsAsync(maker, options, apply, now, addSample, ct)
                : (0, 0, 0);
        }
        catch (InvalidOperationException ex) when (ex.Message.StartsWith("Run the full rename first", StringComparison.Ordinal))
        {
            // Matched by its message prefix, the operator pass's refusal becomes a failed report
            // with zero counts; other exceptions propagate, and the finally still runs either way.
            return new RenameReport(false, 0, 0, 0, 0, 0, [], ex.Message);
        }
        finally
        {
            if (apply)
            {
                // Runs after every applying run, including one that failed partway, and before the
                // report is built.
                this._registry.Reset();
            }
        }

        StringBuilder text = new();
        text.AppendLine(apply ? "Renamed:" : "Would rename (a dry run; nothing changed):");
        text.AppendLine($"  operators: {opsRenamed} renamed, {opsKept} keep their names");
        // The people tuple holds non-hired pilots renamed, hired pilots renamed, then hired pilots
        // kept.
        text.AppendLine($"  pilots: {people.Item1} candidates, agency and released pilots renamed; {people.Item2} hired pilots renamed (a repeat); {people.Item3} hired keep theirs");
        text.AppendLine("A sample, by culture:");
        // OrderBy is stable, so rows sharing a kind and culture stay in draw order.
        foreach (RenameRow row in sample.OrderBy(r => r.Kind, StringComparer.Ordinal).ThenBy(r => r.Culture, StringComparer.Ordinal))
        {
            text.AppendLine($"  {row.Kind,-8} {row.Culture,-18} {row.Before} → {row.After}");
        }
        // Logged at warning level in dry runs as well; the pilot figure is the non-hired count
        // only.
        this._logger.LogWarning("Names {Mode}: {Operators} operators, {Pilots} pilots, {Hired} hired pilots renamed",
            apply ? "renamed" : "dry run", opsRenamed, people.Item1, people.Item2);

        return new RenameReport(apply, opsRenamed, opsKept, people.Item1, people.Item2, people.Item3, sample, text.ToString().TrimEnd());
    }

    // The operators, every one that still carries its `name (n)`, read from the save. An operator
    // whose name is unique, not a company's, not a brand and of a culture that keeps such names
    // keeps it; every other one is renamed, region by region.
    private async Task<(int, int)> OperatorsAsync(NameMaker maker, NameOptions options, Guid? only, bool apply,
        DateTime now, Action<string, string, string, string> sample, CancellationToken ct)
    {
        await using SaveDbContext db = await this._saveFactory.CreateDbContextAsync(ct);
        // `db.Operators` here is filtered to the store's company (N07 finding 3): empty on a world
        // with one client — which is every game there is — so the lists are the same text until
        // that changes (N10).
        List<(Guid Id, string Name, string? NameKey, string RegionId, string HomeIcao, DateTime CreatedUtc)> operators =
            (await db.Operators.AsNoTracking()
                .Select(o => new { o.Id, o.Name, o.NameKey, o.RegionId, o.HomeIcao, o.CreatedUtc })
                .ToListAsync(ct))
                .Select(o => (o.Id, o.Name, o.NameKey, o.RegionId, o.HomeIcao, o.CreatedUtc)).ToList();
        // With one operator picked, every operator must already have a key; RunAsync catches this
        // message prefix and turns it into a report.
        if (only is not null && operators.Any(o => o.NameKey is null))
        {
            throw new InvalidOperationException("Run the full rename first: --operator ID fixes one name once every operator has its own. An operator founded while names were off has none until the next full run (operators review 3, N10).");
        }

        // Company names from every company, as keys, so an operator never keeps a company's name
        // and the draws treat those names as in use.
        HashSet<string> companies = (await db.Companies.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Select(c => c.Name).ToListAsync(ct))
            .Select(NameKeys.Of)
            .ToHashSet(StringComparer.Ordinal);
        // How many operators share each key: two operators named alike give 2, so both are
        // renamed, and the same count later decides whether listing seller text moves too.
        Dictionary<string, int> counts = operators
            .GroupBy(o => NameKeys.Of(o.Name))
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
        HashSet<string> keep = options.Operators.KeepUniqueCultures.ToHashSet(StringComparer.Ordinal);
        // Returns true for an operator that keeps its name. With one operator picked, that is
        // every other operator, so only the picked one is renamed; otherwise any existing key
        // keeps the name, so a repeat run does not rename operators that already have one.
        bool unique(string id, string name, string? nameKey, string regionId, string homeIcao)
        {
            if (only is Guid pick)
            {
                return id != pick.ToString();
            }
            if (nameKey is not null)
            {
                return true;
            }
            string key = NameKeys.Of(name);
            if (counts.GetValueOrDefault(key) != 1 || companies.Contains(key) || maker.IsBrand(NameKeys.Words(name), key))
            {
                return false;
            }
            // Passes the same region mix and key string that the later draw for this operator
            // passes.
            string culture = maker.OperatorCulture(_registry.MixFor(regionId, homeIcao), $"operator:{Guid.Parse(id):N}");
            return keep.Contains(culture);
        }

        List<(Guid Id, string Name, string? NameKey, string RegionId, string HomeIcao, DateTime CreatedUtc)> targets =
            operators.Where(o => unique(o.Id.ToString(), o.Name, o.NameKey, o.RegionId, o.HomeIcao)).ToList();

        List<string> formers = await db.OperatorFormerNames.AsNoTracking()
            .Select(f => f.NameKey).ToListAsync(ct);
        // Every current operator name, company name and former operator name counts as taken, and
        // each drawn name is added as soon as it is drawn.
        HashSet<string> taken = operators.Select(o => NameKeys.Of(o.Name))
            .Concat(companies).Concat(formers).ToHashSet(StringComparer.Ordinal);
        int done = 0;
        // Operators being renamed go region by region, ordered by founding time then ID. Each
        // region gets its own context and, when applying, its own transaction, so a failure leaves
        // that region uncommitted while regions already done stay written.
        foreach (IGrouping<string, (Guid Id, string Name, string? NameKey, string RegionId, string HomeIcao, DateTime CreatedUtc)> group in
            operators.Except(targets).OrderBy(o => o.RegionId, StringComparer.Ordinal).ThenBy(o => o.CreatedUtc).ThenBy(o => o.Id).GroupBy(o => o.RegionId))
        {
            await using SaveDbContext one = await this._saveFactory.CreateDbContextAsync(ct);
            await using Microsoft.EntityFrameworkCore.Storage.IDbContextTransaction? tx = apply ? await one.Database.BeginTransactionAsync(ct) : null;
            foreach ((Guid id, string name, _, string regionId, string homeIcao, _) in group)
            {
                // Holds the region's name when the registry knows the region, and is empty
                // otherwise.
                IReadOnlyList<string> also = new[]
                {
                    this._registry.Regions.TryGetValue(regionId, out Region? r) ? r.Name : null,
                }.OfType<string>().ToList();
                DrawnName drawn = maker.Operator(_registry.MixFor(regionId, homeIcao), also, $"operator:{id:N}", taken.Contains);
                taken.Add(NameKeys.Of(drawn.Name));
                sample("operator", drawn.Culture, name, drawn.Name);
                // Counted in dry runs too, so the report's figure is the same with or without
                // apply.
                done++;
                if (apply)
                {
                    await RenameOperatorAsync(one, id, name, regionId, drawn.Name,
                        counts.GetValueOrDefault(NameKeys.Of(name)) == 1, options, now, ct);
                }
            }
            // The ExecuteUpdate calls have already run inside the transaction; SaveChanges is
            // still needed for the added former-name rows before the commit.
            if (tx is not null)
            {
                await one.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
            }
        }

        // The operators that keep their names get their key, so a later run knows them.
        if (apply)
        {
            // Only operators that keep their names and have no key are stamped, one update each.
            // In a single-operator run every operator already has a key, so nothing is written
            // here.
            await using SaveDbContext keys = await this._saveFactory.CreateDbContextAsync(ct);
            foreach ((Guid id, string name, _, _, _, _) in targets.Where(o => o.NameKey is null))
            {
                string key = NameKeys.Of(name);
                await keys.Operators.Where(x => x.Id == id).ExecuteUpdateAsync(u => u.SetProperty(x => x.NameKey, key), ct);
            }
        }
        // Returns the renamed count and the kept count; with one operator picked, the kept count
        // is every other operator.
        return (done, targets.Count);
    }

    // One operator's rename, every table at once (the `rename-operators` tool's): the operator's own
    // row, the former name the household is still told about, every trip taken or tendered by it,
    // every rival view, every undercut, every reaction, every subcharter, every rental, every
    // pass-on, every open tender bid. And its listings' seller text, which is not keyed to the
    // operator.
    private static async Task RenameOperatorAsync(SaveDbContext db, Guid id, string old, string regionId, string name,
        bool oldUnique, NameOptions options, DateTime now, CancellationToken ct)
    {
        // The operator's row and key are updated at once, while the former-name row is only added
        // to the context and waits for the caller's SaveChanges.
        string key = NameKeys.Of(name);
        await db.Operators.Where(o => o.Id == id).ExecuteUpdateAsync(u => u.SetProperty(o => o.Name, name).SetProperty(o => o.NameKey, key), ct);
        // A negative FormerShownDays is clamped to zero, so -5 gives a shown-until equal to the
        // rename time.
        db.OperatorFormerNames.Add(new OperatorFormerName
        {
            OperatorId = id,
            Name = old,
            NameKey = NameKeys.Of(old),
            RegionId = regionId,
            RenamedUtc = now,
            ShownUntilUtc = now.AddDays(Math.Max(0, options.FormerShownDays)),
        });
        // Trips are read past the company filter, so trips in every company are reached.
        IQueryable<Trip> trips = db.Trips.IgnoreQueryFilters(["Company"]);
        // Taken trips match by operator ID or, when a trip has no operator ID, by the old name
        // within the same region.
        await trips.Where(t => t.Status == TripStatus.Taken && (t.OperatorId == id
                || (t.OperatorId == null && t.TakenByOperatorName == old && t.RegionId == regionId)))
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.TakenByOperatorName, name), ct);
        // The operator's own freelance trips, offered or under way, matched by ID.
        await trips.Where(t => t.IsFreelance && t.OperatorId == id
                    && (t.Status == TripStatus.Open))
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.OperatorName, name), ct);
        // Each dependent table is limited by status to rows still in play, so rows in any other
        // status keep the name they had.
        await db.RivalOffers.IgnoreQueryFilters(["Company"]).Where(r => r.OperatorId == id
                && (r.Status == RivalOfferStatus.Open || r.Status == RivalOfferStatus.Sweetened))
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.OperatorName, name), ct);
        await db.UndercutPlays.IgnoreQueryFilters(["Company"]).Where(p => p.OperatorId == id
                && (p.Status == UndercutStatus.Open || p.Status == UndercutStatus.Matched))
            .ExecuteUpdateAsync(u => u.SetProperty(p => p.OperatorName, name), ct);
        await db.OperatorReactions.IgnoreQueryFilters(["Company"]).Where(r => r.OperatorId == id
                && (r.Status == OperatorReactionStatus.Active || r.Status == OperatorReactionStatus.Offered || r.Status == OperatorReactionStatus.Accepted))
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.OperatorName, name), ct);
        await db.Subcharters.IgnoreQueryFilters(["Company"]).Where(s => s.OperatorId == id
                && (s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Positioning || s.Status == SubcharterStatus.Flying))
            .ExecuteUpdateAsync(u => u.SetProperty(s => s.OperatorName, name), ct);
        await db.AircraftRentals.IgnoreQueryFilters(["Company"]).Where(r => r.OperatorId == id && r.EndedUtc == null)
            .ExecuteUpdateAsync(u => u.SetProperty(r => r.OperatorName, name), ct);
        // Trips flown for the operator are rewritten while offered, open or flown.
        await trips.Where(t => t.ForOperatorId == id
                && (t.Status == TripStatus.Open || t.Status == TripStatus.Completed))
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.ForOperatorName, name), ct);
        await db.PassOnOffers.IgnoreQueryFilters(["Company"]).Where(o => o.OperatorId == id && o.Status == PassOnStatus.Open)
            .ExecuteUpdateAsync(u => u.SetProperty(o => o.OperatorName, name), ct);
        await trips.Where(t => t.PassedOnById == id && (t.Status == TripStatus.Open || t.Status == TripStatus.Completed))
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.PassedOnByName, name), ct);
        // Kept as a query, not a list, so it becomes a subquery of the bid update and only bids on
        // trips still tendering change.
        IQueryable<Guid> open = trips.Where(t => t.Status == TripStatus.Tendered).Select(t => t.Id);
        await db.TenderBids.Where(b => b.OperatorId == id && open.Contains(b.TripId))
            .ExecuteUpdateAsync(u => u.SetProperty(b => b.BidderName, name), ct);

        // A company's unique name (its asking-price seller text, N34 open/4) only while nothing
        // else in the catalogue carries it: once the name is someone else's, this company was not
        // the only seller, and the text stays (C2-1's own rule).
        if (oldUnique)
        {
            // Only these two seller texts are rewritten, matched exactly: "Old Air, cutting back"
            // becomes "New Air, cutting back".
            foreach (string suffix in new[] { "cutting back", "closing down" })
            {
                string from = old + ", " + suffix;
                string to = name + ", " + suffix;
                await db.AircraftListings.Where(l => l.Seller == from).ExecuteUpdateAsync(u => u.SetProperty(l => l.Seller, to), ct);
            }
        }
    }

    // The people: pilots of any company. Everyone carrying a name key is left alone (rename-operators
    // review 4, N14), so a repeated run is the same run. Of the hired pilots only those who repeat an
    // earlier hire's name are renamed; they keep the old name as a former name, and their company is
    // told in a news post.
    private async Task<(int, int, int)> PilotsAsync(NameMaker maker, NameOptions options, bool apply,
        DateTime now, Action<string, string, string, string> sample, CancellationToken ct)
    {
        await using SaveDbContext db = await this._saveFactory.CreateDbContextAsync(ct);
        // Every crew row of every company is loaded tracked, so the edits below are saved by the
        // single SaveChanges at the end.
        List<CrewMember> crew = await db.Crew.IgnoreQueryFilters(["Company"]).ToListAsync(ct);
        List<CrewMember> hired = crew.Where(c => c.Status == CrewStatus.Hired).ToList();
        HashSet<string> taken = new(StringComparer.Ordinal);
        List<CrewMember> hiredRepeats = [];
        // Hired pilots are grouped by their key, or by a key made from the name when they have
        // none. The earliest hire in each group (hire time, else creation time, then ID) keeps the
        // name and, when applying, gets the key stamped.
        foreach (IGrouping<string, CrewMember> group in hired.GroupBy(c => c.NameKey ?? NameKeys.Of(c.Name)))
        {
            List<CrewMember> members = group.OrderBy(c => c.HiredUtc ?? c.CreatedUtc).ThenBy(c => c.Id).ToList();
            taken.Add(group.Key);
            if (apply && members[0].NameKey is null) { members[0].NameKey = group.Key; }
            // Later members that already carry a key are left as they are. With three unkeyed
            // hired pilots sharing a key, the first keeps it and the other two are renamed as
            // repeats.
            hiredRepeats.AddRange(members.Skip(1).Where(c => c.NameKey is null));
        }
        // Keyed non-hired pilots block their names too; unkeyed non-hired pilots are all renamed,
        // whatever their names.
        foreach (CrewMember c in crew.Where(c => c.Status != CrewStatus.Hired && c.NameKey is not null)) { taken.Add(c.NameKey!); }
        List<CrewMember> candidates = crew.Where(c => c.Status != CrewStatus.Hired && c.NameKey is null)
            .OrderBy(c => c.CreatedUtc).ThenBy(c => c.Id).ToList();
        int hiredRenamed = 0;
        int renamed = 0;
        // Repeats are drawn first, by hire time, then the other candidates by creation time, and
        // each drawn name joins the taken set before the next draw.
        foreach (CrewMember c in hiredRepeats.OrderBy(c => c.HiredUtc).ThenBy(c => c.Id).Concat(candidates))
        {
            DrawnName drawn = maker.Person(_registry.MixFor(c.RegionId, c.HomeIcao), $"pilot:{c.Id:N}", taken.Contains);
            taken.Add(NameKeys.Of(drawn.Name));
            bool isHired = c.Status == CrewStatus.Hired;
            sample(isHired ? "hired" : "pilot", drawn.Culture, c.Name, drawn.Name);
            if (isHired) { hiredRenamed++; } else { renamed++; }
            if (!apply)
            {
                continue;
            }
            // A post goes out only for a hired pilot with a company ID and only when a newswire is
            // present; it is posted through this same context.
            if (isHired && c.CompanyId is Guid pilot && this._newswire is not null)
            {
                await this._newswire.PostAsync(db, NewsPost.Company(pilot, "crew.renamed",
                    $"Your pilot listed as {c.Name} is now {drawn.Name}: another company's pilot had the name first",
                    "crew.renamed:" + c.Id.ToString("N")), ct);
            }
            // Only hired and retired pilots record a former name and rename time; other pilots
            // just take the new name.
            if (isHired || c.Status == CrewStatus.Released)
            {
                c.FormerName = c.Name;
                c.RenamedUtc = now;
            }
            c.Name = drawn.Name;
            c.NameKey = NameKeys.Of(drawn.Name);
        }
        if (apply) { await db.SaveChangesAsync(ct); }
        // The third figure counts hired pilots kept: 5 hired with 2 repeats gives 3.
        return (renamed, hiredRenamed, hired.Count - hiredRepeats.Count);
    }
}
