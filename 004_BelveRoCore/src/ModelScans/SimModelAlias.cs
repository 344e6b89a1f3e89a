using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.ModelScans;

/// <summary>
/// A matching rule: an alias on one of a model's identifiers resolving to a type name — or,
/// when NotType, a rule that the value does not mean that type.
/// </summary>
public sealed class SimModelAlias : Entity
{
    /// <summary>
    /// Which of the type's identifiers the alias follows.
    /// </summary>
    public ModelMatchBy By { get; set; }

    /// <summary>
    /// The value on that identifier.
    /// </summary>
    public string Value { get; set; } = "";

    /// <summary>
    /// The type name the alias resolves to, or the one it means something other than.
    /// </summary>
    public string TypeName { get; set; } = "";

    /// <summary>
    /// Anti-alias: the value on that identifier does not mean the TypeName type.
    /// </summary>
    public bool NotType { get; set; }

    /// <summary>
    /// Whether the alias counts toward the sim model reading.
    /// </summary>
    public bool CountsAsSimModel { get; set; }

    /// <summary>
    /// The alias as a matching entry.
    /// </summary>
    public ModelAliasEntry Entry => new(By, Value, TypeName, NotType);

    /// <summary>
    /// The title the alias carries.
    /// </summary>
    public string Title { get; set; } = "";

    /// <summary>
    /// The model name, when known.
    /// </summary>
    public string? ModelName { get; set; }

    /// <summary>
    /// Which sim the alias was seen in.
    /// </summary>
    public SimModel Sim { get; set; } = SimModel.Unknown;

    /// <summary>
    /// The decided submission the alias came from, when promoted from one.
    /// </summary>
    public Guid? SubmissionId { get; set; }

    /// <summary>
    /// The contributing pilot's account id, as text.
    /// </summary>
    public string CreatedBy { get; set; } = "";

    /// <summary>
    /// A line of provenance.
    /// </summary>
    public string? Note { get; set; }

    /// <summary>
    /// Set by the removal path — banked rules are soft-deleted, never destroyed.
    /// </summary>
    public DateTime? RemovedUtc { get; set; }

    /// <summary>
    /// Who removed it.
    /// </summary>
    public string? RemovedBy { get; set; }
}
