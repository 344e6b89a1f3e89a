// How each operator stands with the player's firm, and the event log behind it.
using System;
using BelveRo.Core.Operators;

namespace BelveRo.Core.Domain;

/// <summary>The player's standing with one operator.</summary>
public sealed class OperatorRelation : Entity
{
    /// <summary>
    /// With OperatorId this names one firm-operator pair; Score, Standing and the dates below all
    /// belong to that pair.
    /// </summary>
    public Guid CompanyId { get; set; }

    public Guid OperatorId { get; set; }

    /// <summary>
    /// 0..100, weekly drift kept apart from Events; Score on a read is this
    /// plus the Events window.
    /// </summary>
    public double Score { get; set; }

    /// <summary>When the drift was last folded toward its week's target.</summary>
    public DateTime ScoreUtc { get; set; }

    /// <summary>
    /// Standing, StandingSinceUtc and PartnerUntilUtc are separate settable values: assigning a new
    /// Standing stamps neither date, so a change of standing has to set them in the same step.
    /// </summary>
    public RelationStanding Standing { get; set; }

    /// <summary>When the current standing began.</summary>
    public DateTime? StandingSinceUtc { get; set; }

    /// <summary>
    /// Null where no event time has been recorded for the pair yet.
    /// </summary>
    public DateTime? LastEventUtc { get; set; }

    /// <summary>Set while Standing is Partner; the roll-down gate.</summary>
    public DateTime? PartnerUntilUtc { get; set; }
}

/// <summary>One happening in someone's relationship with the firm.</summary>
public sealed class OperatorRelationEvent : Entity
{
    /// <summary>
    /// Events carry the same CompanyId and OperatorId pair as OperatorRelation, which is how a
    /// relation's event window is matched to it.
    /// </summary>
    public Guid CompanyId { get; set; }

    public Guid OperatorId { get; set; }

    /// <summary>Provenance so a logged move can be repriced on an event-table change.</summary>
    public required string Kind { get; set; }

    /// <summary>
    /// A double with no range enforced here; Kind and RefId are required, so every row names both
    /// its priced kind and the thing it points at.
    /// </summary>
    public double Points { get; set; }

    /// <summary>
    /// The event's game time, which places it inside or outside the Events window that the read
    /// adds to the stored Score.
    /// </summary>
    public DateTime AtUtc { get; set; }

    /// <summary>
    /// "basing" | "commerce" | "goodwill" | "docs" | "refusal" (Events.All's
    /// constants, serialized under Relations.EventsJson).
    /// </summary>
    public string Line { get; set; } = "";

    /// <summary>
    /// The shape of the point: "party:guid" crew, "trip:guid" paid work,
    /// "subcharter:guid" a settled lift, "goodwill:guid" the fuel lie paid,
    /// "docs:guid" contract tears, "leg:n" per flight as a document's airline.
    /// Tells a one-off from a repeatable event.
    /// </summary>
    public required string RefId { get; set; }
}

/// <summary>A captured base.</summary>
public sealed class OperatorStation : Entity
{
    /// <summary>
    /// Keyed by OperatorId alone, with no CompanyId, unlike the relation and its events above.
    /// </summary>
    public Guid OperatorId { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, so Icao is never null on a new station.
    /// </summary>
    public string Icao { get; set; } = "";

    /// <summary>
    /// Always set; ClosedUtc below is the nullable partner that marks the base as pulled out.
    /// </summary>
    public DateTime OpenedUtc { get; set; }

    /// <summary>Months in a row under the weak-month pick (contracts.md: eviction).</summary>
    public int WeakMonths { get; set; }

    /// <summary>Set on pulling out: a closed base decays on no clock, so the tick skips it.</summary>
    public DateTime? ClosedUtc { get; set; }
}
