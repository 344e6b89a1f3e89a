/*
 * Rejects an open model submission with a trimmed note of 1 to 500 characters, optionally flagging
 * it as spam. While holding the scope from _gate.EnterAsync, it loads the submission. It then closes
 * that submission and every one whose DuplicateOfId points at it with the same reviewer, time and
 * note, and withdraws linked type additions. The changes are saved before Tell receives the
 * submission, the resubmissions (or none for spam) and message text ending with the note.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.ModelScans;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    /// <summary>
    /// Refuse a submission, tag it spam or not, and say why.
    ///
    /// The member who sent it is told, and it goes on the record: what was
    /// rejected, who by, when, and the note they got.
    /// </summary>
    public async Task<ModelReviewOutcome> RejectAsync(Guid submissionId, string note, bool spam, string by, CancellationToken ct)
    {
        // A null note becomes empty and is refused below; surrounding whitespace does not count
        // toward the 500 limit.
        note = (note ?? "").Trim();
        if (note.Length == 0)
        {
            return Refusal("Say why, in a few words: the sender reads it.");
        }
        if (note.Length > 500)
        {
            return Refusal("The note is longer than 500 characters.");
        }

        using (await _gate.EnterAsync(ct))
        {
            await using var db = await _saveFactory.CreateDbContextAsync(ct);

            var row = await db.ModelSubmissions.FirstOrDefaultAsync(s => s.Id == submissionId, ct);
            switch (row)
            {
                case null:
                    return Refusal("There's no such submission.");
                // Any status other than Open is refused, so a submission is never decided twice; a
                // Decided row gives "That submission is decided, not open."
                case { Status: not ModelSubmissionStatus.Open } submission:
                    return Refusal("That submission is " + submission.Status.ToString().ToLowerInvariant() + ", not open.");
            }

            // Members who resent it get the same notice, unless it is spam.
            var resubmissions = await db.ModelSubmissions
                .Where(s => s.DuplicateOfId == (Guid?)row.Id)
                .ToListAsync(ct);

            // The submission, and anything resent against it, is decided with the
            // note on why.
            foreach (var submission in new ModelSubmission[] { row }.Concat(resubmissions))
            {
                submission.Status = ModelSubmissionStatus.Rejected;
                submission.Decision = ModelDecision.NotType;
                submission.ReviewedBy = by;
                submission.ReviewedUtc = Now;
                submission.ReviewNote = note;
            }
            // Only the original submission gets the spam flag; resubmissions keep theirs.
            row.Spam = spam;

            var addition = await db.TypeAdditions
                .Where(a => a.SubmissionId == (Guid?)row.Id && a.RemovedUtc == null && !a.Live)
                .ToListAsync(ct);
            foreach (var a in addition)
            {
                a.RemovedUtc = Now;
                a.RemovedBy = by;
            }

            // One save commits the submissions and additions together, before Tell runs.
            await db.SaveChangesAsync(ct);
            Tell(row, spam ? [] : resubmissions, who => who == null ? null
                : "Your submission '" + row.Title + "' was rejected" + (spam ? " as spam." : ".") + " Reason: " + note);
            return new ModelReviewOutcome(null, row.Title + " rejected" + (spam ? " as spam." : "."));
        }
    }
}
