/*
 * Nested helper classes for ModelService, each holding values that a service method shares with
 * the delegates it passes to LINQ or calls back into. They build catalogue rows and submission
 * lines, record aliases from a reviewed scan, word replies to submitters, summarise seen models
 * per title, and filter recent open submissions. Scope objects must be filled before their members
 * run; AliasScope reads the decision through its ApprovalScope.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class ModelService : IModelService
{
    private sealed partial class CatalogueRowScope
    {
        public IReadOnlyDictionary<string, AircraftRatingInfo> infos;
        public Dictionary<string, List<string>> known;
        public HashSet<string> added;

        /// <summary>
        /// A type with no entry in infos gets empty sim-model text and counts as flyable. Missing
        /// known aliases become an empty list, and the last flag is true when the type's name is in
        /// added.
        /// </summary>
        internal ModelCatalogueRow Row(AircraftType t)
        { AircraftRatingInfo? a = infos.GetValueOrDefault(t.JetCardName); return new(t.JetCardName, t.Icao, t.Class, a?.SimModelText ?? "", a is null || SimModels.IsFlyable(a.Sim), known.GetValueOrDefault(t.JetCardName) ?? [], added.Contains(t.JetCardName)); }
    }

    /// <summary>
    /// Holds one review decision and its reviewer. AliasScope reads NotType, Sim, Note and
    /// CountsAsSimModel from it when writing aliases and replies.
    /// </summary>
    private sealed class ApprovalScope
    {
        public Guid submissionId;
        public ModelApproval approval;
        public string? by;
    }

    private sealed class AliasScope
    {
        public string typeName;
        public ModelSubmission row;
        public List<SimModelAlias> active;
        public AircraftType type;
        public List<string> warnings;
        public SaveDbContext db;
        public string? modelName;
        public Guid reviewedId;
        public ApprovalScope approvalScope;

        /// <summary>
        /// An alias with the same key, type and NotType already in active is skipped silently. A
        /// positive alias whose key another positive alias already holds gets a warning instead; a
        /// NotType alias is added even then. For example, if the package key is matched to type A
        /// and this scan is approved as type B, nothing is added and the warning names A.
        /// Non-counting aliases store Sim Unknown and no model name, and the title falls back to
        /// the submission's title. The alias is only added to the context here, not saved.
        /// </summary>
        internal void AddAlias(ModelMatchBy matchBy, string value, bool counts, string? title = null)
        {
            if (active.Any(a => a.By == matchBy && a.Value == value && a.TypeName == type.JetCardName && a.NotType == approvalScope.approval.NotType)) return;
            if (!approvalScope.approval.NotType && active.FirstOrDefault(a => a.By == matchBy && a.Value == value && !a.NotType) is { } taken)
                warnings.Add($"The {(matchBy == ModelMatchBy.Title ? "title" : "package")} is matched to the {taken.TypeName} already; only this model's own key was matched.");
            else db.SimModelAliases.Add(new SimModelAlias
            {
                By = matchBy, Value = value, TypeName = type.JetCardName, NotType = approvalScope.approval.NotType,
                Title = title ?? row.Title, CountsAsSimModel = counts, Sim = counts ? approvalScope.approval.Sim : SimModel.Unknown,
                ModelName = counts ? modelName : null, SubmissionId = row.Id, CreatedBy = approvalScope.by, Note = approvalScope.approval.Note
            });
        }

        /// <summary>
        /// A NotType decision always gets the negative wording; otherwise the sim-model clause
        /// appears only when the approval counts as a sim model.
        /// </summary>
        internal string Reply(string title)
        {
            if (!approvalScope.approval.NotType)
                return "Your scan of " + title + " was matched to the " + type.DisplayName + (approvalScope.approval.CountsAsSimModel ? ", and counts as its sim model." : ".");
            return $"Your scan of {title} was checked: it isn't a {type.DisplayName}.";
        }
    }

    private sealed class LiveryScope
    {
        public ModelSubmission livery;
    }

    private sealed class SubmissionScope
    {
        public Guid submissionId;
    }

    private sealed class NewTypeScope
    {
        public ModelSubmission row;
        public string name;
        public AircraftType type;

        /// <summary>
        /// Compares ICAO codes ordinal and case-insensitive, so "b738" matches "B738".
        /// </summary>
        internal bool SameIcao(AircraftType t) => string.Equals(t.Icao, type.Icao, StringComparison.OrdinalIgnoreCase);

        internal string Reply(string title) => $"Your scan of {title} added a new type to Charter Inc: the {type.DisplayName}.";
    }

    private sealed class AliasKeyScope
    {
        public ModelMatchBy matchBy;
        public string value;
    }

    private sealed class RejectionScope
    {
        public Guid submissionId;
        public string note;

        /// <summary>
        /// The reviewer's note is appended as written after the colon.
        /// </summary>
        internal string Reply(string title) => "Your scan of " + title + " wasn't taken: " + note;
    }

    private sealed class RowScope
    {
        public ModelSubmission row;
    }

    private sealed class SubmissionLookupScope
    {
        public Guid submissionId;
    }

    private sealed class SubmissionRowScope
    {
        public ModelSubmission row;
    }

    private sealed class AdditionScope
    {
        public TypeAddition addition;
    }

    private sealed class TypeScope
    {
        public AircraftType type;
    }

    private sealed class FillScope
    {
        public TypeFigureFill fill;
    }

    private sealed class CompanyIdScope
    {
        public Guid companyId;
        public Guid? accountId;
    }

    /// <summary>
    /// One flight reduced to what the seen-models summary needs; BlockOutUtc may be missing.
    /// </summary>
    private sealed record SeenFlight(string Title, Guid CompanyId, string TypeName, DateTime? BlockOutUtc);

    private sealed class SeenModelsScope
    {
        public DateTime since;
        public HashSet<string> titles;

        /// <summary>
        /// One row per title group: the first flight's title, the flight count and the distinct
        /// company count. It then takes, among flights passing IsNamed, the NameOf group ranked
        /// first by GroupSize descending, or null when none pass. Last come the latest seen time
        /// and whether the group key is in titles.
        /// </summary>
        internal SeenModelRow Row(IGrouping<string, SeenFlight> g) =>
            new(g.First().Title, g.Count(), g.Select(SeenSelectors.Instance.CompanyOf).Distinct().Count(),
                g.Where(SeenSelectors.Instance.IsNamed).GroupBy(SeenSelectors.Instance.NameOf)
                    .OrderByDescending(SeenSelectors.Instance.GroupSize).Select(SeenSelectors.Instance.KeyOf).FirstOrDefault(),
                g.Max(SeenAt), titles.Contains(g.Key));

        /// <summary>
        /// Flights without a block-out time count as seen at since, so a group of such flights
        /// reports since as its latest time.
        /// </summary>
        internal DateTime SeenAt(SeenFlight f) => f.BlockOutUtc.GetValueOrDefault(since);
    }

    /// <summary>The selectors SeenModelsScope.Row groups one title's flights by.</summary>
    private sealed class SeenSelectors
    {
        public static readonly SeenSelectors Instance = new();
        internal Guid CompanyOf(SeenFlight f) => f.CompanyId;
        internal bool IsNamed(SeenFlight f) => !string.IsNullOrWhiteSpace(f.TypeName);
        internal string NameOf(SeenFlight f) => f.TypeName;
        internal int GroupSize(IGrouping<string, SeenFlight> g) => g.Count();
        internal string KeyOf(IGrouping<string, SeenFlight> g) => g.Key;
    }

    private sealed class SubmissionLinesScope
    {
        public List<Guid> ids;
        public Dictionary<Guid, int> seen;
        public ModelService service;

        /// <summary>
        /// The count comes from seen under DuplicateOfId, or under the row's own id when it has
        /// none, and defaults to 1. PackageType is looked up only for pending rows; every other row
        /// gets null.
        /// </summary>
        internal ModelSubmissionLine Line(ModelSubmission r) =>
            new(r.Id, r.CreatedUtc, r.CompanyName, r.Title, r.ClaimedTypeName, r.Status, r.Decision, r.DecidedTypeName,
                r.ReviewNote, r.ReviewedUtc, seen.GetValueOrDefault(r.DuplicateOfId ?? r.Id, 1),
                ModelIdentity.Package(Scan(r).AircraftCfgPath), r.Designator, r.Spam,
                r.Status == ModelSubmissionStatus.Open ? service.PackageType(r.PackageKey) : null);
    }

    private sealed record SubmissionStamp(string ModelKey, ModelSubmissionStatus Status, DateTime CreatedUtc);

    private sealed class RecentScope
    {
        public string key;
        public ModelService service;

        /// <summary>
        /// Key match is exact and case-sensitive; only Pending and Held count as open.
        /// </summary>
        internal bool IsOpenForKey(SubmissionStamp s) =>
            s.ModelKey == key && s.Status is ModelSubmissionStatus.Open;

        /// <summary>
        /// Strictly newer than seven days before Now, so a submission created exactly seven days
        /// ago is excluded.
        /// </summary>
        internal bool IsRecent(SubmissionStamp s) => s.CreatedUtc > service.Now.AddDays(-7d);
    }
}
