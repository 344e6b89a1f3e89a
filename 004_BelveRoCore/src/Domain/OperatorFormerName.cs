// Every name an operator is, or was, known by. A rename adds a row (the new
// name first), and an old name keeps showing until its grace window runs out.
using System;

namespace BelveRo.Core.Domain;

/// <summary>One name an operator is, or was, known by.</summary>
public sealed class OperatorFormerName : Entity
{
    /// <summary>Region whose map this name carries, or "" for any region.</summary>
    public string RegionId { get; set; } = "";

    /// <summary>
    /// Operator the name belongs to; rows carry no CompanyId, so the same name history is shared by
    /// every firm that looks the operator up.
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Name and NameKey are both required and are set independently: changing Name afterwards does
    /// not refresh NameKey, so the two are written together.
    /// </summary>
    public required string Name { get; set; }

    /// <summary>Case-folded NameKey of Name at save time.</summary>
    public required string NameKey { get; set; }

    /// <summary>When the rename was stamped.</summary>
    public DateTime RenamedUtc { get; set; }

    /// <summary>How long the name still trails after the rename.</summary>
    public DateTime ShownUntilUtc { get; set; }
}
