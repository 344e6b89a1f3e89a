using BelveRo.Core.Domain;

namespace BelveRo.Core.ModelScans;

/// <summary>
/// One pilot report of an unmatched model. The scan is serialised as JSON at the data
/// boundary.
/// </summary>
public sealed class ModelSubmission : Entity
{
    /// <summary>
    /// The fleet it came from.
    /// </summary>
    public Guid CompanyId { get; set; }

    /// <summary>
    /// The fleet's name, remembered at report time.
    /// </summary>
    public string CompanyName { get; set; } = "";

    /// <summary>
    /// The reporting pilot's account.
    /// </summary>
    public Guid? AccountId { get; set; }

    /// <summary>
    /// True when an Admin rather than the fleet's own member reported it.
    /// </summary>
    public bool ByAdmin { get; set; }

    /// <summary>
    /// The client release that made the report, when known.
    /// </summary>
    public string? AppVersion { get; set; }

    /// <summary>
    /// The model's title as reported.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// Normalised form of Title.
    /// </summary>
    public string TitleKey { get; set; } = "";

    /// <summary>
    /// The package folder name the model shipped from.
    /// </summary>
    public string? PackageKey { get; set; }

    /// <summary>
    /// The normalised model key.
    /// </summary>
    public string ModelKey { get; set; } = "";

    /// <summary>
    /// The reported ICAO type designator, when known.
    /// </summary>
    public string? Designator { get; set; }

    /// <summary>
    /// The type name the pilot claimed, when any.
    /// </summary>
    public string? ClaimedTypeName { get; set; }

    /// <summary>
    /// The scan as reported, serialised as JSON.
    /// </summary>
    public string ScanJson { get; set; } = "{}";

    /// <summary>
    /// The pilot's note.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>
    /// Where the submission stands in review.
    /// </summary>
    public ModelSubmissionStatus Status { get; set; }

    /// <summary>
    /// The reviewer's verdict.
    /// </summary>
    public ModelDecision Decision { get; set; }

    /// <summary>
    /// The type it matched, when declined as a duplicate.
    /// </summary>
    public Guid? DuplicateOfId { get; set; }

    /// <summary>
    /// The reviewing volunteer's account id, as text.
    /// </summary>
    public string? ReviewedBy { get; set; }

    /// <summary>
    /// When it was decided, once decided.
    /// </summary>
    public DateTime? ReviewedUtc { get; set; }

    /// <summary>
    /// What the volunteer said about the decision.
    /// </summary>
    public string? ReviewNote { get; set; }

    /// <summary>
    /// Set at decision: true when rejected as spam — the counted, block-eligible rejection.
    /// </summary>
    public bool Spam { get; set; }

    /// <summary>
    /// The type name the decision resolved to.
    /// </summary>
    public string? DecidedTypeName { get; set; }
}
