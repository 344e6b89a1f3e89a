/*
 * Takes a pilot's scan of an unknown aircraft model and either refuses it with a single message or
 * stores it as a submission. It runs cheap checks first: the gate, the company in scope, the
 * scan's figure problems and the note length. One short-lived context then loads the company,
 * checks the claimed type, any spam ban, whether the model is already known, and rate limits. A
 * second context, inside `sendLock`, checks the limits again and saves the row. If an older
 * pending row has the same model key, the new row becomes a duplicate of it.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// The shared set of what scanned aircraft models are called. A model is defined here with <c>MSFS_ATC_Model</c>
/// (or, air by air, its package folder), and a sim ships so many aircraft that no file of names could keep up:
/// so a pilot who scans one is asked what it's called, sends the answer, and every later pilot who
/// scans it gets the answer back with no question.
/// </summary>
public sealed partial class ModelService : IModelService
{
    /// <summary>Scan sent in with the note and the type name the pilot picked for it.</summary>
    public async Task<ModelSendResult> SendAsync(ModelScan scan, string? claimedTypeName, string? note, string? appVersion = null, CancellationToken ct = default)
    {
        if (!_options.Enabled)
            return Refused("The shared world isn't taking scanned models for now.");

        if (CompanyScope.Current is not { } companyId)
            return Refused("Sign in to the shared world to send a model.");

        IReadOnlyList<string> problems = ModelFigureRules.Problems(scan, _options);
        // Only the first problem is shown to the pilot, even when the rules report several.
        if (problems is { Count: >= 1 })
            return Refused(problems[0]);

        // An admin comparing the note with the scan should be comparing two real texts, not a pilot's stray fourteen spaces, so trim both.
        note = note?.Trim();
        // A note that trims to empty passes this check and is later stored as null.
        if (note is { Length: > 0 } && note.Length > _options.NoteMaxChars)
            return Refused($"The note is longer than {_options.NoteMaxChars} characters.");

        // The keys are taken from the cleaned scan, so they describe the same data that is
        // serialised into `ScanJson`.
        scan = Clean(scan);
        ModelKeys keys = ModelIdentity.Keys(scan);
        // A blank or whitespace-only claim counts as no claim, so the type check below is skipped.
        string? claimed = string.IsNullOrWhiteSpace(claimedTypeName) ? null : claimedTypeName.Trim();

        Company? company;
        Guid? account;
        await using (SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct))
        {
            company = await db.Companies.AsNoTracking().FirstOrDefaultAsync(c => c.Id == companyId, ct);
            if (company is null)
                return Refused("Make a company first: a model is sent from one.");
            // The trimmed claim must equal a `JetCardName` exactly, or the send is refused.
            if (claimed is not null && !await db.AircraftTypes.AnyAsync(t => t.JetCardName == claimed, ct))
                return Refused($"Charter Inc has no type called {claimed}. Pick one from the list, or say it's a type Charter Inc doesn't have.");
            // With no `feedback` service the account stays null, and the ban and limit checks get
            // a null account.
            account = _accounts is null
                ? null
                : await _accounts.AccountOfAsync(companyId, ct);

            if (await BlockedUntilAsync(db, companyId, account, ct) is { } blocked)
                return Refused($"Your account can't send models until {blocked.ToString("d MMM yyyy", CultureInfo.InvariantCulture)}: three were rejected as spam.");

            (string? known, ModelMatchRule known_rule) = await _catalog.ResolveAsync(keys, scan.AtcModel, scan.Title, ct);
            // Only an `Exact` match refuses. A name found by any other rule still lets the scan go
            // to review.
            if (known is not null && known_rule == ModelMatchRule.Alias)
                return Refused($"Charter Inc already knows this model as the {known}.");

            // Checking here first means a send that will be refused never waits on the lock.
            if (await CheckSendLimitsAsync(db, companyId, account, keys.Key, ct) is { } limited)
                return Refused(limited);
        }

        using (await _gate.EnterAsync(ct))
        {
            await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
            // This is checked again under the lock because two sends can both pass the first check
            // before either saves.
            if (await CheckSendLimitsAsync(db, companyId, account, keys.Key, ct) is { } limited)
                return Refused(limited);

            // The oldest pending row with the same key is where a repeat scan is folded in, so
            // every duplicate points at one row.
            ModelSubmission? duplicate = await db.ModelSubmissions.Where(s => s.ModelKey == keys.Key
                    && s.Status == ModelSubmissionStatus.Open)
                .OrderBy(s => s.CreatedUtc).FirstOrDefaultAsync(ct);
            ModelSubmission submission = new()
            {
                CompanyId = companyId,
                AccountId = account,
                CompanyName = Cut(company.Name, 100),
                ByAdmin = _accounts is not null && await _accounts.IsAdminAsync(companyId, ct),
                AppVersion = appVersion is null ? null : Cut(appVersion, 64),
                Title = scan.Title,
                ModelKey = Cut(keys.Key, 800), PackageKey = keys.PackageKey is null ? null : Cut(keys.PackageKey, 520),
                TitleKey = Cut(keys.TitleKey, 256), Designator = RatingRules.IcaoFromAtcModel(scan.AtcModel),
                ScanJson = JsonSerializer.Serialize(scan, Json),
                ClaimedTypeName = claimed,
                Note = note is { Length: > 0 } ? note : null,
                Status = duplicate is null ? ModelSubmissionStatus.Open : ModelSubmissionStatus.Duplicate,
                DuplicateOfId = duplicate?.Id,
            };
            db.ModelSubmissions.Add(submission);
            // The save happens before the lock is released, so the next send's duplicate query can
            // see this row.
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Model scan {Title} sent by {Company}{Folded}", scan.Title, company.Name,
                duplicate is null ? "" : " (folded into an open one)");
            string key = duplicate is null
                ? $"Sent for review: {scan.Title}. An admin answers it; you'll see the answer here."
                : $"Sent: another company sent {scan.Title} first, and your scan counts as a second look at it.";
            // When the scan is folded in, the caller gets the open submission's id rather than the
            // new row's.
            return new ModelSendResult(duplicate?.Id ?? submission.Id, duplicate is not null, null, key);
        }
    }
}
