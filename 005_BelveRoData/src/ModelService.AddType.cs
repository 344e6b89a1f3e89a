/*
 * Adds an aircraft type from an open model submission. The draft is checked first. Then, under a
 * held lock, the code refuses name clashes and any "sim figure" that differs from the value the
 * scans agree on, and records the draft as a TypeAddition. If any sourced figure is missing, the
 * submission is deferred as research. Otherwise costs are estimated from existing types, and the
 * type and its model matches are added. The submission and its duplicates are then decided and
 * saved in one SaveChangesAsync, the estimation is reloaded and the pilots are told. A refusal
 * always returns before any save, so it writes nothing.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    /// <summary>
    /// A type added along with a model. It is refused unless the draft holds and every corroborating figure is the
    /// one the scans agree on. It stays research pending while a sourced figure is missing, and goes live once its
    /// costs can be estimated from its class.
    /// </summary>
    public async Task<ModelReviewOutcome> AddTypeAsync(Guid submissionId, NewTypeDraft draft, string by,
        CancellationToken ct)
    {
        // The draft is checked before taking the lock or opening a context, so a malformed draft
        // costs no database work.
        if (DraftRefusal(draft) is { } wrong) return Refusal(wrong);
        // The lock is held through the save and the estimation reload, so another call through
        // this lock cannot add the same name between the clash checks and the save.
        using var hold = await _gate.EnterAsync(ct);
        await using var ctx = await _saveFactory.CreateDbContextAsync(ct);
        var item = await ctx.ModelSubmissions.FirstOrDefaultAsync(s => s.Id == submissionId, ct);
        if (item is null) return Refusal("There's no such submission.");
        if (item.Status != ModelSubmissionStatus.Open) return Refusal($"That submission is {item.Status.ToString().ToLowerInvariant()}, not open.");
        var name = draft.Name.Trim();
        // An existing, unremoved addition for this submission is reused, so running this again
        // after a deferral updates that row instead of adding a second one.
        var taken = await ctx.TypeAdditions.FirstOrDefaultAsync(a => a.SubmissionId == submissionId && a.RemovedUtc == null, ct);
        if (await ctx.AircraftTypes.AnyAsync(t => t.JetCardName == name, ct))
            return Refusal($"Charter Inc has a type called {name} already: match the model to it.");
        // This submission's own addition is excluded, so a re-run with the same name is not
        // refused by itself.
        if (await ctx.TypeAdditions.AnyAsync(a => a.TypeName == name && a.RemovedUtc == null && a.SubmissionId != item.Id, ct))
            return Refusal($"A type called {name} is being added from another submission.");
        // A figure that can corroborate is only taken if it is the figure every scan agrees on: one outlier cannot
        // hand a type its price.
        var others = await ctx.ModelSubmissions.Where(s => s.DuplicateOfId == item.Id).ToListAsync(ct);
        // Only figures whose Kind is "sim figure" (ignoring case and surrounding spaces) and whose
        // key parses as a ModelFigure are checked; other figures pass without comparison.
        foreach (var (key, figure) in Figures(draft))
            if (figure is { Kind: var kind } && kind.Trim().Equals("sim figure", StringComparison.OrdinalIgnoreCase)
                && Enum.TryParse(key, out ModelFigure corroborating))
            {
                var agreed = AgreedValue(corroborating, item, others).Item1;
                if (agreed is null)
                    return Refusal($"The {ModelFigureRules.Label(corroborating)} needs {_options.CorroborateCompanies} companies' scans to agree, or an admin's own scan.");
                // The typed figure is rounded first: with an agreed value of 412, a typed 412.4
                // rounds to 412 and passes, while 413.6 rounds to 414 and is refused.
                if (Math.Abs(Math.Round(figure.Value) - agreed.Value) > 0.5)
                    return Refusal($"The {ModelFigureRules.Label(corroborating)} typed ({figure.Value:N0}) isn't the figure the scans agree on ({agreed.Value:N0}).");
            }
        var type = Build(draft);
        var gaps = Missing(draft);
        var addition = taken ?? new TypeAddition { SubmissionId = item.Id, CreatedBy = by };
        addition.TypeName = name;
        addition.Powerplant = draft.Powerplant;
        addition.Engines = draft.Engines;
        // A blank or whitespace-only rating is stored as null.
        addition.TypeRating = draft.TypeRating?.Trim() is { Length: > 0 } rating ? rating : null;
        addition.Sim = draft.Sim;
        addition.ModelName = Cut(draft.ModelName.Trim(), 200);
        addition.DraftJson = JsonSerializer.Serialize(type, Json);
        if (taken is null) ctx.TypeAdditions.Add(addition);
        // On this path the addition is saved without Live and without an AircraftType, and only
        // the Decision and review fields of the submission change.
        if (gaps.Count > 0)
        {
            item.Decision = ModelDecision.ResearchPending;
            item.DecidedTypeName = name;
            item.ReviewedBy = by;
            item.ReviewedUtc = Now;
            await ctx.SaveChangesAsync(ct);
            return new ModelReviewOutcome(null, $"{name} is kept as research pending: it needs a sourced {string.Join(", ", gaps)} to go live.",
                ModelDecision.ResearchPending);
        }
        IReadOnlyList<AircraftType> classes = await ctx.AircraftTypes.AsNoTracking().ToListAsync(ct);
        var estimate = TypeCostEstimate.ClassEstimate(type, classes, _economy.TypeCosts, (decimal)draft.UsedValueUsd!.Value,
            draft.UsedValueAgeYears, $"{draft.UsedValueUsd.Kind}: {draft.UsedValueUsd.Source}", _economy.Fuel.JetAPistonIcaos);
        // Returning here drops the addition queued above, because the context is disposed without
        // saving.
        if (estimate is null) return Refusal($"No class has a type with CRAFT's costs to estimate {name}'s from.");
        var warnings = Balance(type, estimate);
        // An ICAO CRAFT already uses: models sending it still resolve to the types that hold it, so the new one is
        // found by its own matches.
        if (classes.Where(t => t.Icao == type.Icao).Select(t => t.JetCardName).Order(StringComparer.Ordinal).ToList() is { Count: > 0 } said)
            warnings.Add($"{type.Icao} is also the {string.Join(", ", said)}'s code. Models sending it still resolve to {(said.Count == 1 ? "that type" : "those types")}; {name} is found by its own matches.");
        addition.CostsJson = JsonSerializer.Serialize(estimate, Json);
        addition.Live = true;
        ctx.AircraftTypes.Add(type);
        var scan = Scan(item);
        var noTake = await TitleTakenAsync(ctx, item.Title, scan.AtcModel, name, ct);
        // This is true when the model key is just what the title alone yields, so it cannot tell
        // this model apart from others with the same title.
        bool alsoRevised = item.ModelKey == ModelIdentity.Keys(item.Title, null).Key;
        var matches = new List<(ModelMatchBy, string)>();
        // If the title is taken and the key is title-only, nothing is matched; if only the title
        // is taken, the model key alone is matched; otherwise both keys are matched.
        if (noTake is null || !alsoRevised) matches.Add((ModelMatchBy.Key, item.ModelKey));
        if (noTake is null) matches.Add((ModelMatchBy.Title, item.TitleKey));
        else warnings.Add($"\"{item.Title}\": {noTake.Value.Item1}, so " + (alsoRevised
            ? $"nothing was matched to the {name} (the scan has no package to tell it apart)"
            : $"only this model's own scans were matched to the {name}")
            + ", and its flights stay as they are. " + TakeTitle(noTake.Value.Item2, name));
        foreach ((ModelMatchBy matchBy, string value) in matches)
        {
            // An active, non-NotType alias with the same matcher and value is left as it is, so an
            // existing match keeps its type and no duplicate is added.
            if (!await ctx.SimModelAliases.AnyAsync(a => a.By == matchBy && a.Value == value && a.RemovedUtc == null && !a.NotType, ct))
                ctx.SimModelAliases.Add(new SimModelAlias { By = matchBy, Value = value, TypeName = name, Title = item.Title,
                    CountsAsSimModel = matchBy == ModelMatchBy.Key, Sim = draft.Sim,
                    ModelName = matchBy == ModelMatchBy.Key ? addition.ModelName : null,
                    SubmissionId = item.Id, CreatedBy = by, Note = draft.Note });
        }
        // The title change is applied only when no other type holds the title.
        if (noTake is null) warnings.AddRange(await TitleChangeAsync(ctx, item.Title, scan.AtcModel, name, null, ct));
        Decide(item, others, ModelDecision.NewType, name, by, draft.Note);
        await ctx.SaveChangesAsync(ct);
        // The estimation reloads after the save, so it includes the new type.
        await _catalog.LoadAsync(ct);
        Tell(item, others, u => $"a new type, {name}: " +
            "drab's shift rate and hull for it will take their class's, which you can change on the Types page.");
        _logger.LogWarning("Model {Title}: new type {Type} added by {By}{Warnings}", item.Title, name, by,
            warnings.Count == 0 ? "" : $" ({string.Join("; ", warnings)})");
        return new ModelReviewOutcome(null, $"{name} is live: costs by {estimate.Method}.", ModelDecision.NewType, warnings);
    }
}
