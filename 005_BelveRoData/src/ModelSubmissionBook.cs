/*
 * Positional, immutable records pass submission data between the data layer and the review desk,
 * and carry no shared state or required call order. The only behaviour is the fill check on figure
 * rows. LiveryOf defaults to null, so callers building a submission line may leave it out.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>
/// One submission, flattened for the assessment desk's queue —
/// nothing company-private (HUB34): the company's own name, not a
/// pilot's.
/// </summary>
public sealed record ModelSubmissionLine(
    Guid Id, DateTime CreatedUtc, string CompanyName,
    string Title, string ClaimedTypeName,
    ModelSubmissionStatus Status, ModelDecision Decision,
    string? DecidedTypeName, string? ReviewNote,
    DateTime? ReviewedUtc, int SeenByCompanies,
    string? Package, string? Designator, bool Spam,
    string? LiveryOf = null);

/// <summary>The result of sending a candidate model up to its company's queue.</summary>
public sealed record ModelSendResult(
    Guid? Id, bool Folded, string? Refusal, string? Message);

/// <summary>
/// One current catalogue type for the company's editor — flyable
/// (PPO), carrying the portable model text it flies, with
/// whether any of its known layouts already names a model
/// (HUB32 / HUB16 D1).
/// </summary>
public sealed record ModelCatalogueRow(
    string TypeName, string Icao, AircraftClass Class,
    string? SimModelText, bool Flyable,
    IReadOnlyList<string> KnownModels, bool Added);

/// <summary>One figure as the desk's fill screen shows it.</summary>
public sealed record ModelFigureRow(
    ModelFigure Field, string Label,
    double? Ours, double? Sim, double? Agreed,
    int Scans, string? Refusal)
{
    /// <summary>
    /// A figure can be filled only while Refusal is null; any refusal text blocks it, whatever the
    /// Ours, Sim, Agreed or Scans values are.
    /// </summary>
    public bool CanFill => Refusal is null;
}

/// <summary>
/// One review decision on a submission: the type it is matched to (null for none), whether the
/// model is not that type at all, whether the whole package is meant, whether it counts as the
/// type's sim model and its edition, a name over the manifest's, the figures it fills, and the
/// reviewer's note.
/// </summary>
public sealed record ModelApproval(
    string? TypeName, bool NotType, bool WholePackage, bool CountsAsSimModel,
    SimModel Sim, string? ModelName, IReadOnlyList<ModelFigure>? Fill, string? Note);

/// <summary>
/// The desk's whole view of one submission: its queue line, its scan and note, the submissions
/// folded into it, the figure rows, the type its keys resolve to now and by which rule, whether an
/// admin sent it, and the draft of a type it would add.
/// </summary>
public sealed record ModelSubmissionDetail(
    ModelSubmissionLine Line, ModelScan Scan, string? Note,
    IReadOnlyList<ModelSubmissionLine> Folded, IReadOnlyList<ModelFigureRow> Figures,
    string? ResolvedNow, ModelMatchRule RuleNow, bool ByAdmin, string? DraftJson);
