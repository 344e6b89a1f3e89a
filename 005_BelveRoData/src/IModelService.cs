/*
 * Declares the model-scan review contract: a pilot's desktop summarises a scan, sends it with a
 * claimed type name and lists its own submissions, while admin members read the review queue and
 * decide each submission. Every member is a server call. Reads are flagged ReadOnly, and review
 * actions carry Admin = true. All decisions return a ModelReviewOutcome.
 */
using BelveRo.Core.ModelScans;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>Field reports of model data closed the scanner's blind spot - Milestone VII-c. The
/// desktop's aircraft Details window shows <see cref="ScanSummaryAsync"/>; sending and the
/// Operator's admin pages talk through this service.</summary>
public interface IModelService
{
    /// <summary>
    /// Takes the scan itself rather than an id, so a summary can be shown before anything has been
    /// sent.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<ModelScanSummary> ScanSummaryAsync(ModelScan scan, CancellationToken ct = default);
    /// <summary>
    /// Not ReadOnly: it records a submission with the claimed type name and note. The appVersion
    /// argument may be left null.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<ModelSendResult> SendAsync(ModelScan scan, string? claimedTypeName, string? note,
        string? appVersion = null, CancellationToken ct = default);
    /// <summary>
    /// The caller's own submissions, in the same line shape the admin queue returns.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<ModelSubmissionLine>> MineAsync(CancellationToken ct = default);

    // Admin - in the Operator session.
    /// <summary>What a new owner sees to fly as an airliner: one line per approved airliner type that a pilot holds a sim rating for (the review-panel curator taught the scanner), merged with what that owner's Milestone V-d aircraft already fly. The <c>Model</c> is the same no-owner model a field sample is built as - so when the owner takes the delivery, the aircraft fills from the catalogue. Aircraft types with no designated model are not offered: the catalogue knows only airliners.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<ModelCatalogueRow>> CatalogueAsync(CancellationToken ct = default);
    /// <summary>
    /// With the default includeClosed of false, only open submissions are listed.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<IReadOnlyList<ModelSubmissionLine>> QueueAsync(bool includeClosed = false,
        CancellationToken ct = default);
    /// <summary>
    /// Full detail for one submission, looked up by an id taken from the queue or from MineAsync.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<ModelSubmissionDetail?> DetailAsync(Guid submissionId, CancellationToken ct = default);
    /// <summary>
    /// Accepts a submission as a match, carrying the approval alongside the submission id.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> AcceptMatchAsync(Guid submissionId, ModelApproval approval,
        CancellationToken ct = default);
    /// <summary>Decide a title with no submission - the Operator may curate titles the sims report that nobody has needed.</summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> AcceptTitleAsync(string title, string typeName, bool countsAsSimModel = false,
        SimModel sim = SimModel.Unknown, string? modelName = null, CancellationToken ct = default);
    /// <summary>
    /// Resolves a submission by adding a new type from the draft instead of matching an existing
    /// one.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> AddTypeAsync(Guid submissionId, NewTypeDraft draft,
        CancellationToken ct = default);
    /// <summary>
    /// A note is always required, and spam defaults to false.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> RejectAsync(Guid submissionId, string note, bool spam = false,
        CancellationToken ct = default);
    /// <summary>
    /// Takes two ids: the submission being marked and the submission it duplicates.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> MarkDuplicateAsync(Guid submissionId, Guid ofSubmissionId,
        CancellationToken ct = default);
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> UndoAsync(Guid submissionId, CancellationToken ct = default);
    /// <summary>
    /// Keyed by company id rather than submission id, unlike the other admin actions.
    /// </summary>
    [Online(OnlineRun.Server, Admin = true)]
    Task<ModelReviewOutcome> LiftBlockAsync(Guid companyId, CancellationToken ct = default);
    /// <summary>Titles with reports in flight that no survey model claims and no Operator decision covers, and whether each is already out for review. Gone within the hour.</summary>
    [Online(OnlineRun.Server, Admin = true, ReadOnly = true)]
    Task<IReadOnlyList<SeenModelRow>> SeenInFlightsAsync(CancellationToken ct = default);
}
