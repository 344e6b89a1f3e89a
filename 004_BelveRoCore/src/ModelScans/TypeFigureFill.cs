using BelveRo.Core.Domain;

namespace BelveRo.Core.ModelScans;

/// <summary>
/// A banked measurement filling one figure of an existing type's row. Removal is soft
/// (RemovedUtc).
/// </summary>
public sealed class TypeFigureFill : Entity
{
    /// <summary>
    /// The type whose row gains the figure.
    /// </summary>
    public string TypeName { get; set; } = "";

    /// <summary>
    /// Which figure the value fills.
    /// </summary>
    public ModelFigure Field { get; set; }

    /// <summary>
    /// The measurement, in the field's own unit.
    /// </summary>
    public double Value { get; set; }

    /// <summary>
    /// The exact model string the measurement was read from.
    /// </summary>
    public string Mark { get; set; } = "";

    /// <summary>
    /// The source submission, when the fill came from one.
    /// </summary>
    public Guid? SubmissionId { get; set; }

    /// <summary>
    /// The contributing pilot's account id, as text.
    /// </summary>
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// Set by the removal path — banked fills are soft-deleted, never destroyed.
    /// </summary>
    public DateTime? RemovedUtc { get; set; }

    /// <summary>
    /// Who removed it.
    /// </summary>
    public string? RemovedBy { get; set; }
}
