/*
 * Reopens a reviewed model submission while holding the service's write gate and a single database
 * context. It first refuses rows that are missing, retired, or open without a spam decision. It
 * then retires what the submission created: live type additions delete their added aircraft type
 * and its listings unless aircraft still use it, and additions, aliases and figure fills are
 * stamped removed, with each figure reversed on its type. Submissions folded into this one are
 * retired, the row returns to Open and Park, and one SaveChangesAsync commits everything before
 * the catalog reloads and a summary is logged and returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;

namespace BelveRo.Data
{
    public sealed partial class ModelService : IModelService
    {
public async Task<ModelReviewOutcome> ReopenAsync(Guid submissionId, string by, CancellationToken ct)
        {
            using IDisposable _ = await _gate.EnterAsync(ct);

            await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
            ModelSubmission? row = await db.ModelSubmissions.FirstOrDefaultAsync(s => s.Id == submissionId, ct);
            if (row is null)
            {
                return Refusal("There's no such submission.");
            }

            if (row.Status == ModelSubmissionStatus.Duplicate)
            {
                return Refusal("Undo the submission it's folded into.");
            }

            // An open row marked Spam gets past this check, so its Spam flag can be cleared
            // further down.
            if (row.Status == ModelSubmissionStatus.Open && !row.Spam)
            {
                return Refusal("That submission has nothing to undo.");
            }

            // What the chain minted, dies with it: a type the world added (and a fleet that's moved
            // past the sim's calling), matches, and the sim figures the typing raised. Research drafts
            // among them go too.
            List<string> undone = [];
            List<TypeAddition> additions =
                await db.TypeAdditions.Where(a => a.SubmissionId == row.Id && a.RemovedUtc == null).ToListAsync(ct);

            // Only live additions touch the types table, and draft additions are only stamped
            // removed in the next loop.
            foreach (TypeAddition addition in additions.Where(a => a.Live))
            {
                AircraftType? type =
                    await db.AircraftTypes.FirstOrDefaultAsync(t => t.JetCardName == addition.TypeName, ct);

                // A matching type is deleted only when its SourceType equals AddedSourceType, but
                // it is still reported as undone either way.
                if (type is not null && type.SourceType == AddedSourceType)
                {
                    // IgnoreQueryFilters makes filtered-out aircraft count as well; for example, 2
                    // aircraft rows plus 1 operator aircraft give 3 callers, which refuses the
                    // whole reopen.
                    int callers = await db.Aircraft.IgnoreQueryFilters().CountAsync(a => a.AircraftTypeId == type.Id, ct)
                                  + await db.OperatorAircraft.CountAsync(a => a.TypeName == type.JetCardName, ct);

                    if (callers > 0)
                    {
                        // Returning here comes before SaveChangesAsync, so the removal stamps
                        // tracked so far are never written.
                        return Refusal($"{callers} aircraft are {type.JetCardName}s now: the type stays. Its matches can be changed instead.");
                    }

                    // The listings are tracked for removal, so they are deleted only by the save.
                    db.AircraftListings.RemoveRange(
                        await db.AircraftListings.Where(l => l.TypeName == type.JetCardName).ToListAsync(ct));
                    db.AircraftTypes.Remove(type);
                }

                undone.Add($"the type {addition.TypeName}");
            }

            foreach (TypeAddition addition in additions)
            {
                addition.RemovedUtc = Now;
                addition.RemovedBy = by;
            }

            if (additions.Any(a => !a.Live))
            {
                undone.Add("its research draft");
            }

            List<SimModelAlias> aliases = await db.SimModelAliases
                .Where(a => a.SubmissionId == row.Id && a.RemovedUtc == null).ToListAsync(ct);

            foreach (SimModelAlias alias in aliases)
            {
                alias.RemovedUtc = Now;
                alias.RemovedBy = by;
            }

            if (aliases.Count > 0)
            {
                undone.Add($"{aliases.Count} match(es)");
            }

            List<TypeFigureFill> figures = await db.TypeFigureFills
                .Where(f => f.SubmissionId == row.Id && f.RemovedUtc == null).ToListAsync(ct);

            foreach (TypeFigureFill fill in figures)
            {
                fill.RemovedUtc = Now;
                fill.RemovedBy = by;

                AircraftType? fillType =
                    await db.AircraftTypes.FirstOrDefaultAsync(t => t.JetCardName == fill.TypeName, ct);

                if (fillType is not null)
                {
                    // A fill whose type cannot be found is only stamped removed, and no figures
                    // are reversed.
                    Unfill(fillType, fill);
                }
            }

            if (figures.Count > 0)
            {
                undone.Add($"{figures.Count} sim figure(s)");
            }

            // Every sourcer that merged in behind this one is thawed too, and retires with the chain.
            List<ModelSubmission> folds = await db.ModelSubmissions.Where(s => s.DuplicateOfId == row.Id).ToListAsync(ct);

            // Folded rows lose their review time and note, but they keep whatever ReviewedBy they
            // had.
            foreach (ModelSubmission fold in folds)
            {
                fold.Status = ModelSubmissionStatus.Duplicate;
                fold.Decision = ModelDecision.ResearchPending;
                fold.ReviewedUtc = null;
                fold.ReviewNote = null;
            }

            row.Status = ModelSubmissionStatus.Open;
            row.Decision = ModelDecision.ResearchPending;
            row.DecidedTypeName = null;
            row.ReviewedBy = by;
            row.ReviewedUtc = Now;
            row.ReviewNote = ReopenedNote;
            row.Spam = false;

            // Every stamp, removal and status change is committed by this one save, and the
            // catalog reload after it reads the saved state.
            await db.SaveChangesAsync(ct);
            await _catalog.LoadAsync(ct);
            _logger.LogWarning(
                "Model {Title}: its review undone by {By} ({What})",
                row.Title,
                by,
                undone.Count == 0 ? "nothing made" : string.Join(", ", undone));

            // For a type and two aliases the message reads "Title is open again; undone: the type
            // X, 2 match(es)."
            return new ModelReviewOutcome(
                null,
                row.Title + " is open again" + (undone.Count == 0 ? "." : "; undone: " + string.Join(", ", undone) + "."),
                ModelDecision.ResearchPending,
                null);
        }
    }
}
