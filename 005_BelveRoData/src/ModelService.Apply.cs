/*
 * Decides one pending model submission as matching, or as not being, an existing aircraft type,
 * all inside one gated database context. ApplyAsync first refuses approvals that contradict
 * themselves, then loads the row, resolves the type name and checks every figure fill before any
 * alias is touched. Aliases are then matched by livery, by title unless a package conflict
 * intervenes, and by package, where waiting liveries of the same package become duplicates of this
 * row. Fills, withdrawn additions and the decision are saved together, then the catalogue reloads
 * and a summary with warnings is returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    public async Task<ModelReviewOutcome> ApplyAsync(
        Guid submissionId, ModelApproval approval, string by, CancellationToken ct)
    {
        // These checks run before the gate is entered or a context is created, so a contradictory
        // approval costs no lock; the pattern lets a null note through.
        if (approval.Note is { Length: > 500 })
            return Refusal("The note is longer than 500 characters.");
        if (approval.CountsAsSimModel && approval.NotType)
            return Refusal("A model that isn't the type can't count as its sim model.");
        if (approval.CountsAsSimModel && approval.Sim is
                SimModel.Unknown or SimModel.None)
            return Refusal("A model that counts is native (its edition) or an add-on.");

        // The gate is held until the method returns, so the save and the catalogue reload both
        // happen before another review can enter it.
        using var _ = await _gate.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var row = await db.ModelSubmissions.FirstOrDefaultAsync(s => s.Id == submissionId, ct);
        if (row is null) return Refusal("There's no such submission.");
        if (row.Status != ModelSubmissionStatus.Open)
            return Refusal($"That submission is {row.Status.ToString().ToLowerInvariant()}, not open.");

        // The approval's name wins, then the submitter's claimed name, then whatever PackageType
        // gives for the package key; only null falls through to the next.
        var typeName = (approval.TypeName ?? row.ClaimedTypeName ?? PackageType(row.PackageKey))?.Trim();
        if (typeName is null) return Refusal("Name the type it is, or add it as a new type.");

        var type = await db.AircraftTypes
            .FirstOrDefaultAsync(t => t.JetCardName == typeName, ct);
        if (type is null)
            return Refusal($"Charter Inc has no type called {typeName}.");
        // Without the package there's nothing to look up a sibling by — only its title.
        if (approval.WholePackage && row.PackageKey is null)
            return Refusal("The scan didn't tell its package, so only its title can be matched.");

        // These are the rows already marked duplicates of this one; the list grows as package
        // liveries and their own duplicates are redirected, and Decide and Tell get all of them.
        var before = await db.ModelSubmissions
            .Where(s => s.DuplicateOfId == row.Id).ToListAsync(ct);

        var scan = Scan(row);
        // A blank override falls back to the manifest title, then to the row's title, and the
        // result is cut to 200 characters.
        var title = Cut(approval.ModelName?.Trim() is { Length: > 0 } override_
            ? override_ : scan.ManifestTitle ?? row.Title, 200);
        var fills = new List<TypeFigureFill>();
        // Distinct stops a field being filled twice, and a null list means no fills; any refusal
        // here ends the review before anything is saved.
        foreach (var field in (approval.Fill ?? []).Distinct())
        {
            if (approval.NotType)
                return Refusal("A model that isn't the type gives it no figures.");
            var (value, fleet) = AgreedValue(field, row, before);
            var refusal = ModelFigureRules.FillRefusal(type, field, value, _options);
            if (refusal is not null)
            {
                // When the refusal comes from having no agreed value for an allowed field the type
                // still lacks, the reviewer is told how many companies' scans must agree instead
                // of the generic refusal text.
                var registry = value is null
                    && ModelFigureRules.Allowed(field, _options)
                    && ModelFigureRules.TypeValue(type, field) is null
                        ? $"The {ModelFigureRules.Label(field)} needs {_options.CorroborateCompanies} "
                        + "companies' scans to agree, or an admin's own scan."
                        : refusal;
                return Refusal(registry);
            }
            // Fills are only collected here; they reach the context and the type after alias
            // matching.
            fills.Add(new()
            {
                TypeName = type.JetCardName, Field = field, Value = value!.Value,
                Mark = Cut(ModelFigureRules.Mark(field, title, row.CreatedUtc), 300),
                SubmissionId = row.Id, CreatedBy = by,
            });
        }

        var warnings = new List<string>();

        var active = await db.SimModelAliases.Where(a => a.RemovedUtc == null).ToListAsync(ct);
        var alias = new AliasScope { row = row, active = active, type = type, warnings = warnings, db = db, modelName = title,
            approvalScope = new ApprovalScope { submissionId = submissionId, approval = approval, by = by } };
        alias.AddAlias(ModelMatchBy.Key, row.ModelKey, approval.CountsAsSimModel, null);

        (string Reason, bool Taken)? conflict = null;
        // The package's earlier reviewed scan is consulted only when the reviewer named no type
        // and isn't matching the whole package or marking it not the type; a differing scan or a
        // title already taken leaves the title unmatched and becomes a warning.
        if (!approval.WholePackage && !approval.NotType && approval.TypeName is null
            && PackageReview(row.PackageKey, type.JetCardName) is { } reviewedId
            && reviewedId != row.Id)
        {
            var reviewed = await db.ModelSubmissions.AsNoTracking()
                .FirstOrDefaultAsync(s => s.Id == reviewedId, ct);
            if (reviewed is not null)
            {
                conflict = !SameModel(Scan(reviewed), scan)
                    ? ("its code, engines or category differ from the package's reviewed scan", false)
                    : await TitleTakenAsync(db, row.Title, Scan(reviewed).AtcModel, type.JetCardName, ct);
            }
        }
        if (conflict is null)
            alias.AddAlias(ModelMatchBy.Title, row.TitleKey, false, null);
        else
            warnings.Add($"\"{row.Title}\": {conflict.Value.Reason}, so only this livery's own "
                + $"scans were matched. {TakeTitle(conflict.Value.Taken, type.JetCardName)}");

        if (approval.WholePackage)
        {
            alias.AddAlias(ModelMatchBy.Package, row.PackageKey, false, null);
            // Oldest first, so the matched and left lists read in queue order.
            var waiting = await db.ModelSubmissions
                .Where(s => s.PackageKey == row.PackageKey && s.Id != row.Id
                    && s.Status == ModelSubmissionStatus.Open)
                .OrderBy(s => s.CreatedUtc).ToListAsync(ct);
            var matched = new List<string>();
            var left = new List<string>();
            foreach (var livery in waiting)
            {
                string? reason;
                // Reasons are tried in this order and the first one keeps the livery pending; only
                // the title check can pass with a null reason.
                if (livery.ClaimedTypeName is { } claimed && claimed != type.JetCardName)
                    reason = $"it claims the {claimed}";
                else if (livery.Decision == ModelDecision.NewType)
                    reason = "it's being added as a new type, its research pending";
                else if (!SameModel(scan, Scan(livery)))
                    reason = "its code, engines or category differ from this scan's";
                else
                    reason = (await TitleTakenAsync(db, livery.Title, scan.AtcModel,
                        type.JetCardName, ct))?.Item1;
                if (reason is not null)
                {
                    left.Add($"\"{livery.Title}\" ({reason})");
                    continue;
                }

                alias.AddAlias(ModelMatchBy.Title, livery.TitleKey, false, livery.Title);
                var chained = await db.ModelSubmissions
                    .Where(s => s.DuplicateOfId == livery.Id).ToListAsync(ct);
                // Rows that duplicated the matched livery are pointed at this row instead, so no
                // duplicate points at a row that is itself now a duplicate.
                foreach (var dupe in chained)
                {
                    dupe.DuplicateOfId = row.Id;
                    before.Add(dupe);
                }
                livery.Status = ModelSubmissionStatus.Duplicate;
                livery.DuplicateOfId = row.Id;
                before.Add(livery);
                matched.Add($"\"{livery.Title}\"");
            }
            if (matched.Count > 0)
                warnings.Add($"Matched with it, titles and all: {string.Join(", ", matched)}.");
            if (left.Count > 0)
                warnings.Add("Left for their own review, each a livery of the package in the queue: "
                    + $"{string.Join("; ", left)}.");
        }

        foreach (var fill in fills)
        {
            db.TypeFigureFills.Add(fill);
            ModelCatalog.Fill(type, fill);
        }

        // TitleChangeAsync runs only when a title alias was added during this call; for a model
        // that isn't the type, the type name moves to the second slot.
        if (db.ChangeTracker.Entries<SimModelAlias>()
                .Any(e => e.State == EntityState.Added && e.Entity.By == ModelMatchBy.Title))
        {
            warnings.AddRange(await TitleChangeAsync(db, row.Title, scan.AtcModel,
                approval.NotType ? null : type.JetCardName,
                approval.NotType ? type.JetCardName : null, ct));
        }

        // Additions raised from this submission that never went live are withdrawn, since the
        // model now resolves to an existing type.
        var additions = await db.TypeAdditions
            .Where(a => a.SubmissionId == row.Id && a.RemovedUtc == null && !a.Live)
            .ToListAsync(ct);
        foreach (var addition in additions)
        {
            addition.RemovedUtc = Now;
            addition.RemovedBy = by;
        }

        var decision = approval.NotType ? ModelDecision.NotType : ModelDecision.Matched;
        Decide(row, before, decision, type.JetCardName, by, approval.Note);
        // One SaveChangesAsync commits the aliases, duplicates, fills, withdrawals and decision
        // together; the catalogue reloads only after it returns.
        await db.SaveChangesAsync(ct);
        await _catalog.LoadAsync(ct);

        // Notices go out only after the save.
        Tell(row, before, alias.Reply);
        _logger.LogInformation("Model {Title}: {Decision} {Type} by {By}",
            row.Title, decision, type.JetCardName, by);

        // N0 groups thousands without decimals, so a value of 12500 reads as 12,500 under a
        // culture that groups with commas.
        var filled = fills.Count == 0 ? ""
            : $" Filled: {string.Join(", ", fills.Select(f => $"{ModelFigureRules.Label(f.Field)} {f.Value:N0}"))}.";
        var summary = approval.NotType
            ? $"{row.Title} is marked as not a {type.JetCardName}."
            : $"{row.Title} is matched to the {type.JetCardName}.";
        // The first argument is null on this success path, and the warnings travel with the
        // summary.
        return new ModelReviewOutcome(null, summary + filled, decision, warnings);
    }
}
