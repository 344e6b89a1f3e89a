/*
 * Matches a company's model scan to a catalogued aircraft type, lists and details submissions for
 * admin review, and admits titles as matching aliases. Every method opens its own SaveDbContext
 * from the factory and disposes it on return. Reads go to the database for submissions and to the
 * in-memory ModelCatalog for matching. AcceptTitleAsync writes an alias while holding the game
 * lock, then reloads the catalog so later matches see it. A figure is taken as known when an
 * admin's scan gives it or when enough companies' latest scans agree on it.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// Which sim model a company is flying, matched to an aircraft type in the catalogue, and the
/// admin's review of the submissions that come of it.
/// </summary>
public sealed partial class ModelService : IModelService
{
    public const string AddedSourceType = "admin";
    public const string ReopenedNote = "Reopened for another look.";

    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly ModelCatalog _catalog;
    private readonly ModelOptions _options;
    private readonly EconomyOptions _economy;
    private readonly PilotService _pilot;
    private readonly GameLock _gate;
    private readonly System.TimeProvider _time;
    private readonly ILogger<ModelService> _logger;
    private CompanyNewsLog? _news;
    private AccountDirectory? _accounts;

    /// <summary>Injected.</summary>
    public ModelService(IDbContextFactory<SaveDbContext> saveFactory, ModelCatalog catalog,
        ModelOptions options, EconomyOptions economy, PilotService pilot, GameLock gate,
        System.TimeProvider time, ILogger<ModelService> logger, CompanyNewsLog? news = null,
        AccountDirectory? accounts = null)
    {
        _saveFactory = saveFactory;
        _catalog = catalog;
        _options = options;
        _economy = economy;
        _pilot = pilot;
        _gate = gate;
        _time = time;
        _logger = logger;
        _news = news;
        _accounts = accounts;
    }

    /// <summary>
    /// Reads the injected TimeProvider rather than the system clock, so the time in use can be
    /// supplied from outside.
    /// </summary>
    private System.DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <inheritdoc/>
    public async Task<ModelScanSummary> ScanSummaryAsync(ModelScan scan, CancellationToken ct = default)
    {
        // Cleaned before the keys are built, so matching and the figure checks all use the cleaned
        // scan.
        scan = Clean(scan);
        ModelKeys keys = ModelIdentity.Keys(scan);
        (string? type, ModelMatchRule rule) = await _catalog.ResolveAsync(keys, scan.AtcModel, scan.Title, ct);
        // A match made only by keywords is resolved again from keys built from the title alone,
        // and that result is reported as the ICAO type; any other rule reuses the first match.
        string? icao = rule is ModelMatchRule.Designator
            ? (await _catalog.ResolveAsync(ModelIdentity.Keys(scan.Title, null), scan.AtcModel, scan.Title, ct)).Item1
            : type;

        Guid company;
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        ModelSubmissionLine? open = null;
        // Without a current company scope, no submission is looked up and the summary carries no
        // open line.
        if (CompanyScope.Current is { } current)
        {
            company = current;
            // A Folded submission counts as open alongside Pending; the newest by CreatedUtc wins.
            ModelSubmission? mine = await db.ModelSubmissions.AsNoTracking()
                .Where(s => s.CompanyId == company && s.ModelKey == keys.Key
                    && (s.Status == ModelSubmissionStatus.Open || s.Status == ModelSubmissionStatus.Duplicate))
                .OrderByDescending(s => s.CreatedUtc).FirstOrDefaultAsync(ct);
            if (mine is not null)
            {
                open = (await MapAsync(db, new[] { mine }, ct))[0];
            }
        }

        return new ModelScanSummary(type, rule, RatingRules.IcaoFromAtcModel(scan.AtcModel),
            ModelFigureRules.Problems(scan, _options), _options.Enabled, open,
            icao);
    }

    /// <inheritdoc/>
    public async Task<IReadOnlyList<ModelSubmissionLine>> QueueAsync(bool includeClosed = false, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // Folded rows never appear; includeClosed adds every other status. Rows are sorted by
        // status value, then oldest first, and only the first 500 are returned.
        List<ModelSubmission> rows = await db.ModelSubmissions.AsNoTracking()
            .Where(s => s.Status != ModelSubmissionStatus.Duplicate && (includeClosed || s.Status == ModelSubmissionStatus.Open))
            .OrderBy(s => s.Status).ThenBy(s => s.CreatedUtc).Take(500).ToListAsync(ct);
        return await MapAsync(db, rows, ct);
    }

    /// <inheritdoc/>
    public async Task<ModelSubmissionDetail?> DetailAsync(Guid submissionId, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        ModelSubmission? row = await db.ModelSubmissions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == submissionId, ct);
        if (row is null)
        {
            return null;
        }
        // The submissions folded into this one; they feed the figure agreement and the detail's
        // folded lines.
        List<ModelSubmission> folded = await db.ModelSubmissions.AsNoTracking().Where(s => s.DuplicateOfId == row.Id)
            .OrderBy(s => s.CreatedUtc).ToListAsync(ct);

        ModelScan scan = Scan(row);
        // A decided type outranks the claimed one; with neither, or no type by that name, the
        // figure list is empty.
        string? typeName = row.DecidedTypeName ?? row.ClaimedTypeName;
        AircraftType? type = typeName is null ? null : await db.AircraftTypes.AsNoTracking()
            .FirstOrDefaultAsync(t => t.JetCardName == typeName, ct);

        // One row for each ModelFigure value.
        List<ModelFigureRow> figures = type is null ? [] : Enum.GetValues<ModelFigure>()
            .Select(f => FigureRow(type, f, row, folded)).ToList();

        ModelMatchRule rule;
        (string? now, rule) = await _catalog.ResolveAsync(ModelIdentity.Keys(scan), scan.AtcModel, scan.Title, ct);
        // Only a draft whose addition has not been removed is shown.
        string? draft = await db.TypeAdditions.AsNoTracking().Where(a => a.SubmissionId == row.Id && a.RemovedUtc == null).Select(a => a.DraftJson).FirstOrDefaultAsync(ct);
        var open = await MapAsync(db, new[] { row }, ct);
        return new ModelSubmissionDetail(open[0], scan, row.Note, await MapAsync(db, folded, ct), figures, now, rule, row.ByAdmin, draft);
    }

    private ModelFigureRow FigureRow(AircraftType type, ModelFigure field, ModelSubmission row,
        IReadOnlyList<ModelSubmission> folded)
    {
        (double? agreed, int sharers) = AgreedValue(field, row, folded);
        // The fill check uses this submission's own sim value and falls back to the agreed one. If
        // it raises no objection and nothing is agreed, the row explains the corroboration needed;
        // with 3 companies and 5 it reads "Needs 3 companies' scans to agree within 5%…".
        string? why = ModelFigureRules.FillRefusal(type, field, ModelFigureRules.SimValue(Scan(row), field) ?? agreed, _options)
            ?? (agreed is null ? $"Needs {_options.CorroborateCompanies} companies' scans to agree within {_options.FigureAgreePercent:0.#}%, or an admin's own scan." : null);
        return new ModelFigureRow(field, ModelFigureRules.Label(field), ModelFigureRules.TypeValue(type, field),
            ModelFigureRules.SimValue(Scan(row), field), agreed, sharers, why);
    }

    /// <summary>
    /// The figure's value and how many companies' latest unrefused scans hold it. An admin's own
    /// scan answers it outright; otherwise the value the companies' scans agree on, if they do.
    /// </summary>
    private (double? Agreed, int Sharers) AgreedValue(ModelFigure field, ModelSubmission row,
        IReadOnlyList<ModelSubmission> folded)
    {
        // Refused scans are dropped and only each company's newest scan is kept. A null value
        // fails the > 0 test, so missing and non-positive figures are left out too.
        List<(bool ByAdmin, double? Value)> scanned = [.. new[] { row }.Concat(folded)
            .Where(s => s.Status != ModelSubmissionStatus.Rejected).GroupBy(s => s.CompanyId)
            .Select(g => g.OrderByDescending(s => s.CreatedUtc).First())
            .Select(s => (s.ByAdmin, Value: ModelFigureRules.SimValue(Scan(s), field)))
            .Where(x => x.Value > 0)];
        // With no admin scan, FirstOrDefault yields the default tuple, whose Value is null.
        double? admin = scanned.FirstOrDefault(x => x.ByAdmin).Value;
        if (admin is { } value)
        {
            // The admin's value is rounded with Math.Round's default to-even rule, so 2.5 gives 2.
            // Sharers still counts every kept scan, not just the admin's.
            return (Math.Round(value), scanned.Count);
        }
        // Every Value is positive here after the filter above, so the null-forgiving read cannot
        // fail.
        List<double> values = [.. scanned.Select(x => x.Value!.Value)];
        return (ModelFigureRules.Agreed(values, _options.CorroborateCompanies, _options.FigureAgreePercent), scanned.Count);
    }

    /// <inheritdoc/>
    public async Task<ModelReviewOutcome> AcceptMatchAsync(Guid submissionId, ModelApproval approval, CancellationToken ct = default)
        => await ApplyAsync(submissionId, approval, await ByAsync(ct), ct);

    /// <inheritdoc/>
    public async Task<ModelReviewOutcome> AcceptTitleAsync(string title, string typeName, bool countsAsSimModel = false, SimModel sim = SimModel.Unknown, string? modelName = null, CancellationToken ct = default)
        => await AcceptTitleAsync(title, typeName, countsAsSimModel, sim, modelName, await ByAsync(ct), ct);

    /// <inheritdoc/>
    public async Task<ModelReviewOutcome> AcceptTitleAsync(string title, string typeName, bool countsAsSimModel, SimModel sim, string? modelName, string by, CancellationToken ct = default)
    {
        // The alias key is the normalised title. Empty or over-long keys are refused before the
        // lock is taken.
        string key = ModelIdentity.NormalTitle(title);
        if (key.Length is > 256 or 0)
        {
            return Refusal("Give the title as the sim shows it.");
        }
        // An alias that counts as a sim model must name a real edition; Unrated and Unknown are
        // refused.
        if (countsAsSimModel && sim is SimModel.None or SimModel.Unknown)
        {
            return Refusal("A model that counts is native (its edition) or an add-on.");
        }

        // The duplicate check, the warning pass and the insert all run within one hold of the game
        // lock.
        using (await _gate.EnterAsync(ct))
        {
            await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
            AircraftType? type = await db.AircraftTypes.AsNoTracking().FirstOrDefaultAsync(t => t.JetCardName == typeName, ct);
            if (type is null)
            {
                return Refusal("Charter Inc has no type called " + typeName + ".");
            }
            // Only a live title alias that is not marked NotType blocks this one; a NotType alias
            // on the same key does not.
            if (await db.SimModelAliases.AnyAsync(a => a.RemovedUtc == null && a.By == ModelMatchBy.Title && a.Value == key && !a.NotType, ct))
            {
                return Refusal("That title is matched already.");
            }

            // Title change warnings are gathered before the alias is added and returned with the
            // outcome.
            List<string> warnings = await TitleChangeAsync(db, title.Trim(), null, type.JetCardName, null, ct);
            SimModelAlias alias = new()
            {
                By = ModelMatchBy.Title, Value = key, TypeName = type.JetCardName,
                Title = Cut(title.Trim(), 256), CountsAsSimModel = countsAsSimModel
            };
            // An alias that does not count is always stored as Unrated with no model name.
            alias.Sim = countsAsSimModel ? sim : SimModel.None;
            // A blank or missing model name falls back to the trimmed title, cut to 200
            // characters.
            alias.ModelName = countsAsSimModel
                ? Cut(modelName?.Trim() is { Length: > 0 } given ? given : title.Trim(), 200)
                : null;
            alias.CreatedBy = by;
            db.SimModelAliases.Add(alias);
            await db.SaveChangesAsync(ct);
            // The catalog is reloaded after the save, so later resolves match this title.
            await _catalog.LoadAsync(ct);
            return new ModelReviewOutcome(null, title.Trim() + " is matched to the " + type.JetCardName + ".", ModelDecision.Matched, warnings);
        }
    }

    /// <inheritdoc/>
    public async Task<ModelReviewOutcome> AddTypeAsync(Guid submissionId, NewTypeDraft draft, CancellationToken ct = default)
        => await AddTypeAsync(submissionId, draft, await ByAsync(ct), ct);

    /// <inheritdoc/>
    public async Task<ModelReviewOutcome> RejectAsync(Guid submissionId, string note, bool spam = false, CancellationToken ct = default)
        => await RejectAsync(submissionId, note, spam, await ByAsync(ct), ct);
}
