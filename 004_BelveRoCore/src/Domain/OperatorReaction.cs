// Replies owed to or by the player, chiefly refusals that negotiate instead
// of closing (contracts.md: answered refusals).
using System;

namespace BelveRo.Core.Domain;

/// <summary>One owed reply.</summary>
public sealed class OperatorReaction : Entity
{
    /// <summary>Region that owes the reply.</summary>
    public string RegionId { get; set; } = "";

    public Guid CompanyId { get; set; }

    public Guid OperatorId { get; set; }

    /// <summary>
    /// Kind decides which of the kind-marked fields below carry meaning; a field marked for another
    /// kind keeps its default (0, 1 for TakeFactor, empty string or null) unless something sets it.
    /// </summary>
    public OperatorReactionKind Kind { get; set; }

    public OperatorReactionStatus Status { get; set; }

    /// <summary>Provenance; the line moves with renames, the reply does not.</summary>
    public string OperatorName { get; set; } = "";

    /// <summary>
    /// A plain double stored apart from Percent; nothing in this type links the two values or
    /// limits their range.
    /// </summary>
    public double SharePercent { get; set; }

    /// <summary>TakeForceShare only: the granted line's standing cut.</summary>
    public double TakeFactor { get; set; } = 1;

    /// <summary>
    /// TakeForceShare only: the route globs the grant was for; the tick
    /// sweeps those lines and no others.
    /// </summary>
    public string Routes { get; set; } = "";

    /// <summary>
    /// StartsUtc is always present, while UntilUtc and ExpiresUtc are nullable, so a reply may
    /// carry neither an end for its events nor an expiry of its own.
    /// </summary>
    public DateTime StartsUtc { get; set; }

    /// <summary>
    /// OfferLongEvent only: only flights that BEGIN by then, on the operator's
    /// longest card.
    /// </summary>
    public DateTime? UntilUtc { get; set; }

    public DateTime? ExpiresUtc { get; set; }

    /// <summary>
    /// Approve: the held percent. Comes back from Asked: the operator's close
    /// bid, which the piloting plan's refusal pitch fills.
    /// </summary>
    public double Percent { get; set; }

    /// <summary>Station: the ICAO code.</summary>
    public string? Icao { get; set; }

    /// <summary>Crew: the staffed member, or the probe already spent on a name.</summary>
    public Guid? CrewMemberId { get; set; }

    /// <summary>Crew: the name of a probed request.</summary>
    public string? CrewName { get; set; }

    /// <summary>List: the fee for trusting the paper.</summary>
    public decimal Amount { get; set; }

    /// <summary>When the refusal was answered.</summary>
    public DateTime? AnsweredUtc { get; set; }
}
