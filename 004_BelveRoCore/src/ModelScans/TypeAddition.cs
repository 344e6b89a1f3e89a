using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.ModelScans;

/// <summary>
/// A type row added beside the seed types. Figures live in JSON bodies; removal is soft
/// (RemovedUtc).
/// </summary>
public sealed class TypeAddition : Entity
{
    /// <summary>
    /// The type name the addition defines.
    /// </summary>
    public string TypeName { get; set; } = "";

    /// <summary>
    /// Which sim the type was reported from.
    /// </summary>
    public SimModel Sim { get; set; } = SimModel.Unknown;

    /// <summary>
    /// The type's powerplant.
    /// </summary>
    public Powerplant Powerplant { get; set; }

    /// <summary>
    /// Engine count.
    /// </summary>
    public int Engines { get; set; }

    /// <summary>
    /// The type rating, when one applies.
    /// </summary>
    public string? TypeRating { get; set; }

    /// <summary>
    /// The model name, when known.
    /// </summary>
    public string? ModelName { get; set; }

    /// <summary>
    /// Whether the addition is live.
    /// </summary>
    public bool Live { get; set; }

    /// <summary>
    /// The decided submission the addition came from.
    /// </summary>
    public Guid? SubmissionId { get; set; }

    /// <summary>
    /// The creating staffer's account id, as text.
    /// </summary>
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Set by the removal path — removal is soft.
    /// </summary>
    public DateTime? RemovedUtc { get; set; }

    /// <summary>
    /// Who removed it.
    /// </summary>
    public string? RemovedBy { get; set; }

    /// <summary>
    /// The operating costs, serialised as JSON at the data boundary.
    /// </summary>
    public string CostsJson { get; set; } = "{}";

    /// <summary>
    /// The draft figures, serialised as JSON the same way.
    /// </summary>
    public string DraftJson { get; set; } = "{}";
}
