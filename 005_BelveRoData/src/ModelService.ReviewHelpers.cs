/*
 * Admin review helpers for model submissions. MarkDuplicateAsync folds a submission, and every row
 * already citing it, into another open one. Decide and Tell apply one verdict to a submission plus
 * its folded duplicates and log one news line per company, using the reviewer string from ByAsync.
 * TitleChangeAsync and TitleTakenAsync compare a title's current resolution and recent logbook
 * types against a target type, producing warnings or a refusal reason. BlockedUntilAsync derives a
 * submission block from recent spam rejections, and DraftRefusal checks a new-type draft rule by
 * rule.
 */
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    /// <summary>Marks a submission a duplicate of another open one, folding any
    /// submissions already citing it with it. A refusal names its reason instead.</summary>
    public async Task<ModelReviewOutcome> MarkDuplicateAsync(Guid submissionId, Guid ofSubmissionId,
        CancellationToken ct = default)
    {
        // Checked before any database work, so a row is never pointed at itself by the fold below.
        if (submissionId == ofSubmissionId)
        {
            return Refusal("A submission can't be its own duplicate.");
        }

        // Resolved before entering the scope below; ByAsync opens its own context, so the name
        // lookup stays outside the write context.
        string by = await ByAsync(ct);

        // Everything from the reads to SaveChangesAsync runs inside the scope _gate.EnterAsync
        // returns, which is disposed when the block exits, refusals included.
        using (await _gate.EnterAsync(ct))
        {
            await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);

            ModelSubmission? row = await db.ModelSubmissions
                .FirstOrDefaultAsync(s => s.Id == submissionId, ct);

            ModelSubmission? of = await db.ModelSubmissions
                .FirstOrDefaultAsync(s => s.Id == ofSubmissionId, ct);

            if (row is null || of is null)
            {
                return Refusal("There's no such submission.");
            }

            // Only open submissions may be folded; a row already decided or marked duplicate on
            // either side is refused.
            if (row.Status != ModelSubmissionStatus.Open || of.Status != ModelSubmissionStatus.Open)
            {
                return Refusal("Both submissions must be open.");
            }

            // Rows that named this one as their original are re-pointed to the new target, keeping
            // duplicates one level deep: if C cited A and A is now folded into B, C ends up citing
            // B directly.
            List<ModelSubmission> citing = await db.ModelSubmissions
                .Where(s => s.DuplicateOfId == row.Id).ToListAsync(ct);

            foreach (ModelSubmission folded in citing)
            {
                folded.DuplicateOfId = of.Id;
            }

            row.Status = ModelSubmissionStatus.Duplicate;
            row.DuplicateOfId = of.Id;
            row.ReviewedBy = by;
            row.ReviewedUtc = Now;

            // One SaveChangesAsync writes the re-pointed citers and the folded row together, so
            // neither change is saved without the other.
            await db.SaveChangesAsync(ct);

            return new ModelReviewOutcome(null, row.Title + " is folded into " + of.Title + ".");
        }
    }

    /// <summary>Admin entry point: records who they are in the review note.</summary>
    public async Task<ModelReviewOutcome> UndoAsync(Guid submissionId,
        CancellationToken ct = default) =>
        await ReopenAsync(submissionId, await ByAsync(ct), ct);

    /// <summary>
    /// Text fields pass through mff, with Title falling back to empty when mff yields null, and the
    /// cfg path is made package-relative.
    /// </summary>
    private ModelScan Clean(ModelScan scan)
    {
        (string aircraftCfg, ModelPackageSource source) = ModelIdentity.PackageRelativePath(scan.AircraftCfgPath);

        // An explicit PackageSource is kept; only a Root scan takes the source PackageRelativePath
        // derived from the path.
        return scan with
        {
            Title = TrimmedText(scan.Title) ?? "",
            LiveryName = TrimmedText(scan.LiveryName),
            LiveryFolder = TrimmedText(scan.LiveryFolder),
            AtcModel = TrimmedText(scan.AtcModel),
            AtcType = TrimmedText(scan.AtcType),
            Category = TrimmedText(scan.Category),
            AircraftCfgPath = aircraftCfg,
            PackageSource = scan.PackageSource == ModelPackageSource.Unknown
                ? source : scan.PackageSource,
            ManifestTitle = TrimmedText(scan.ManifestTitle),
            ManifestCreator = TrimmedText(scan.ManifestCreator),
            ManifestVersion = TrimmedText(scan.ManifestVersion)
        };
    }

    /// <summary>The scan a submission stored; an unreadable one keeps only its title.</summary>
    private static ModelScan Scan(ModelSubmission row)
    {
        // Malformed JSON throws JsonException and a literal JSON null deserializes to null; both
        // fall back to a scan holding only the row's title, so callers always get a non-null scan.
        try
        {
            return JsonSerializer.Deserialize<ModelScan>(row.ScanJson, Json)
                ?? new ModelScan { Title = row.Title };
        }
        catch (JsonException)
        {
            return new ModelScan { Title = row.Title };
        }
    }

    /// <summary>
    /// The first alias matched by package, not flagged NotType, whose value equals the key; null
    /// for a null key or no match. Null entries in Aliases are skipped.
    /// </summary>
    private string? PackageType(string? packageKey)
    {
        if (packageKey is null)
        {
            return null;
        }

        return _catalog.Aliases.FirstOrDefault(a => a is not null && a.By == ModelMatchBy.Package
            && !a.NotType && a.Value == packageKey)?.TypeName;
    }

    /// <summary>
    /// Same filter as PackageType, narrowed to the given type name, returning the submission that
    /// alias came from.
    /// </summary>
    private Guid? PackageReview(string? packageKey, string? typeName)
    {
        if (packageKey is null)
        {
            return null;
        }

        return _catalog.Aliases.FirstOrDefault(a => a is not null && a.By == ModelMatchBy.Package
            && !a.NotType && a.Value == packageKey && a.TypeName == typeName)?.SubmissionId;
    }

    /// <summary>
    /// byMatch is TitleTakenAsync's second tuple item, true when a rule other than the designator
    /// decided the type.
    /// </summary>
    private static string TakeTitle(bool byMatch, string typeName) =>
        byMatch
            ? "An approved match holds its title: undo that review first if its flights are the " + typeName + "."
            : "If its flights are the " + typeName + ", match the title on purpose: --model-title, or Seen in flights.";

    /// <summary>A company's submissions, and its account's from any company.</summary>
    private static IQueryable<ModelSubmission> Senders(SaveDbContext db, Guid companyId, Guid? accountId)
    {
        // Without an account only the company's rows count; with one, that account's rows from any
        // company are added, so its submissions count wherever it sends from.
        if (accountId is not Guid account)
        {
            return db.ModelSubmissions.AsNoTracking().Where(s => s.CompanyId == companyId);
        }

        return db.ModelSubmissions.AsNoTracking()
            .Where(s => s.AccountId == account || s.CompanyId == companyId);
    }

    private async Task<List<string>> TitleChangeAsync(SaveDbContext db, string title, string? atcModel,
        string? toType, string? notType, CancellationToken ct)
    {
        // Only warns, never refuses. With notType set, both checks apply just to titles currently
        // going to that type; with it null, any type other than toType warns.
        List<string> warnings = [];

        // Example: resolved A320 and toType A321 warn when notType is null; with notType B738 the
        // same title gives nothing.
        string? resolved = await ModelCatalog.DesignatorAsync(db, atcModel, title, _catalog.AsideFromCodes, ct,
            _catalog.ShippedModels);

        if (resolved is not null && resolved != toType && (notType is null || resolved == notType))
        {
            warnings.Add($"Models titled \"{title}\" resolve to the {resolved} by their ICAO code today; from now on they resolve to {(toType is null ? "another type" : "the " + toType)}.");
        }

        // One entry per type the title's recent flights were logged as; each type differing from
        // toType adds a warning with its flight and company counts.
        foreach ((string loggedAs, int flights, int companies) in await LoggedTypesOfTitleAsync(db, title, ct))
        {
            if (loggedAs != toType && (notType is null || loggedAs == notType))
            {
                warnings.Add($"{flights} flight(s) of \"{title}\" in the last {_options.SeenInFlightsDays} days by {companies} company(ies) were logged as the {loggedAs}. The logbook keeps them, and the next ones change.");
            }
        }

        return warnings;
    }

    private async Task<(string Reason, bool ByMatch)?> TitleTakenAsync(SaveDbContext db, string title,
        string? atcModel, string? toType, CancellationToken ct)
    {
        (string? type, ModelMatchRule rule) =
            await _catalog.ResolveAsync(ModelIdentity.Keys(title, null), atcModel, title, ct);

        // First of three checks, the first hit wins: current resolution, then the logbook, then
        // type-name words. ByMatch is true for any rule except the designator.
        if (type is not null && type != toType)
        {
            return ($"it resolves to the {type} {ModelMatching.Describe(rule)} today",
                rule != ModelMatchRule.Designator);
        }

        (string? loggedAs, int flights, _) =
            (await LoggedTypesOfTitleAsync(db, title, ct)).FirstOrDefault(l => l.Item1 != toType);

        // When every logged type equals toType, FirstOrDefault returns a default tuple whose type
        // is null, which this test treats as no conflict.
        if (loggedAs is not null)
        {
            return ($"{flights} flight(s) of it in the last {_options.SeenInFlightsDays} days were logged as the {loggedAs}",
                false);
        }

        // Example: title "Demo Jet-200 (Freighter)" gives demo, jet, 200 and freighter; a type
        // named "Jet 200" gives jet and 200, a subset, so the title names it.
        HashSet<string> words = Words(title);

        List<string> names = await db.AircraftTypes.AsNoTracking()
            .Select(t => t.JetCardName).ToListAsync(ct);

        // Single-word names are skipped so one shared word can't claim a title; the most words
        // wins, ties broken by ordinal name order for a stable pick.
        string? named = names
            .Where(n => n != toType)
            .Select(n => (Name: n, Words: Words(n)))
            .Where(n => n.Words.Count >= 2 && n.Words.IsSubsetOf(words))
            .OrderByDescending(n => n.Words.Count)
            .ThenBy(n => n.Name, StringComparer.Ordinal)
            .Select(n => n.Name)
            .FirstOrDefault();

        if (named is null)
        {
            return null;
        }

        return ("it names the " + named, false);
    }

    /// <summary>
    /// Lower-cased pieces split on spaces and the listed punctuation, empty pieces dropped; a
    /// repeated word counts once.
    /// </summary>
    private static HashSet<string> Words(string text)
    {
        HashSet<string> words = [];

        foreach (string word in text
            .Split(new char[] { ' ', '-', '_', '/', '(', ')', ',', '.', ':' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.ToLowerInvariant()))
        {
            words.Add(word);
        }

        return words;
    }

    /// <summary>
    /// Same model means equal engine counts plus ATC text and category equal ignoring case; title
    /// and livery play no part.
    /// </summary>
    private static bool SameModel(ModelScan a, ModelScan b) =>
        string.Equals(ModelIdentity.AtcText(a.AtcModel), ModelIdentity.AtcText(b.AtcModel),
            StringComparison.OrdinalIgnoreCase)
        && a.Engines == b.Engines
        && string.Equals(a.Category, b.Category, StringComparison.OrdinalIgnoreCase);

    /// <summary>When a sender's block from submitting ends, or null if it isn't blocked.</summary>
    private async Task<DateTime?> BlockedUntilAsync(SaveDbContext db, Guid companyId, Guid? accountId,
        CancellationToken ct)
    {
        // Example: window 30, threshold 3, block 14, and three spam rejections, the newest 5 days
        // ago: blocked until 9 days from now. If the newest was 20 days ago, the result is null.
        DateTime since = Now.AddDays(-_options.SpamWindowDays);

        List<DateTime> spam = await Senders(db, companyId, accountId)
            .Where(s => s.Spam && s.ReviewedUtc >= since)
            .Select(s => s.ReviewedUtc!.Value)
            .ToListAsync(ct);

        if (spam.Count < _options.SpamRejectsToBlock)
        {
            return null;
        }

        // Measured from the newest rejection, so each further spam reject extends the block.
        DateTime until = spam.Max().AddDays(_options.BlockDays);

        // A block that has already run out reads as not blocked.
        return until > Now ? until : null;
    }

    /// <summary>
    /// Every folded duplicate gets the same decision, type, reviewer, time and note as the row; the
    /// status change to Decided is made on the row itself.
    /// </summary>
    private void Decide(ModelSubmission row, IEnumerable<ModelSubmission> folded, ModelDecision decision,
        string? typeName, string by, string? note)
    {
        foreach (ModelSubmission decided in new[] { row }.Concat(folded))
        {
            decided.Decision = decision;
            decided.DecidedTypeName = typeName;
            decided.ReviewedBy = by;
            decided.ReviewedUtc = Now;
            decided.ReviewNote = note;
        }

        row.Status = ModelSubmissionStatus.Approved;
    }

    /// <summary>Logs one news line per company among the submission and its duplicates.</summary>
    private void Tell(ModelSubmission row, IEnumerable<ModelSubmission> folded, Func<string, string> line)
    {
        // Tell does nothing when _news is null.
        if (_news is null)
        {
            return;
        }

        // Grouping by company gives one line per company; the first row in order, with the main
        // row ahead of folded ones, supplies the title passed to line.
        foreach (ModelSubmission first in new[] { row }.Concat(folded)
            .GroupBy(r => r.CompanyId)
            .Select(g => g.First()))
        {
            _news.Add(first.CompanyId, line(first.Title), Now);
        }
    }

    /// <summary>Who an admin decision is recorded by: the admin, with the company in
    /// scope when there is one.</summary>
    private async Task<string> ByAsync(CancellationToken ct)
    {
        // Outside a company scope, or when the scoped company isn't found, the reviewer recorded
        // is AddedSourceType.
        if (CompanyScope.Current is not Guid id)
        {
            return AddedSourceType;
        }

        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);

        string? name = await db.Companies.AsNoTracking()
            .Where(c => c.Id == id)
            .Select(c => c.Name)
            .FirstOrDefaultAsync(ct);

        return name is null ? AddedSourceType : Cut("admin (" + name + ")", 200);
    }

    /// <summary>
    /// Returns the first failed rule's message in this fixed order, or null when the draft passes.
    /// </summary>
    private static string? DraftRefusal(NewTypeDraft d)
    {
        if (string.IsNullOrWhiteSpace(d.Name) || d.Name.Trim().Length > 100)
        {
            return "Name the type, in at most 100 characters.";
        }

        // The code is trimmed first, so " ab1 " passes as three characters; one character or any
        // symbol fails.
        if (d.Icao.Trim() is not { Length: >= 2 and <= 4 } icao || !icao.All(char.IsLetterOrDigit))
        {
            return "The ICAO designator is two to four letters or digits.";
        }

        if (string.IsNullOrWhiteSpace(d.ReferenceModel))
        {
            return "Say which model the figures are for.";
        }

        if (string.IsNullOrWhiteSpace(d.Sources))
        {
            return "Give the sources the figures come from.";
        }

        if (d.Sim is SimModel.None or SimModel.Unknown)
        {
            return "A new type must be flyable: name its edition, or Add-on (question M6).";
        }

        if (string.IsNullOrWhiteSpace(d.ModelName))
        {
            return "Name the model in the sim (\"Add-on: …\").";
        }

        if (d.Engines is < 1 or > 4)
        {
            return "A type has one to four engines.";
        }

        // A class must be set and be a defined member; a cast number outside the enum is refused.
        if (d.Class is not AircraftClass aircraftClass || !Enum.IsDefined(aircraftClass))
        {
            return "Pick the type's class: its charter rate, its costs' class estimate and the jobs it takes follow it.";
        }

        // Demanded only when SchoolCoverage.NeedsTypeRating says so for the powerplant and MTOW;
        // the wording follows whether the powerplant is Jet.
        if (string.IsNullOrWhiteSpace(d.TypeRating)
            && SchoolCoverage.NeedsTypeRating(d.Powerplant, d.MtowLb?.Value))
        {
            return (d.Powerplant == Powerplant.Jet ? "A jet" : "A type over 12,500 lb MTOW")
                + " needs a type rating (14 CFR 61.31(a)): name its family, one data/aircraft-ratings.csv has or a new one.";
        }

        // Figures are optional, but a given one needs a source, a known kind and a value above
        // zero; a kind mapped to a field list may stand only for those fields, and one mapped to
        // null for any.
        foreach ((string field, SourcedFigure? figure) in Figures(d))
        {
            if (figure is null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(figure.Source))
            {
                return "The " + field + " needs its source; a figure without one stays blank.";
            }

            if (!KindFields.TryGetValue(figure.Kind.Trim(), out string[]? fields))
            {
                return $"The {field}'s kind is one of: {string.Join(", ", Kinds)}.";
            }

            // Zero and negatives fail; the kind is checked first, so an unknown kind is reported
            // before a bad value.
            if (figure.Value <= 0d)
            {
                return "The " + field + " must be above 0.";
            }

            if (fields is not null && !fields.Contains(field))
            {
                return $"A figure of the kind \"{figure.Kind.Trim()}\" can't stand for the {field}. It takes {string.Join(", ", fields)} alone; the {field} needs an official figure.";
            }
        }

        return null;
    }
}
