// A ferry or repositioning leg postponed from today's close to a later start.
using System;

namespace BelveRo.Core.Domain;

/// <summary>One ferry or repositioning leg the player has planned, kept as a row for its history.</summary>
public sealed class PositioningPlan : Entity
{
    /// <summary>Held on Plan, flying on Start, out of the day on Drop.</summary>
    public const string Planned = "planned";

    /// <summary>
    /// Status values are lowercase strings, not an enum; string equality is ordinal, so a check
    /// must match them exactly, case included.
    /// </summary>
    public const string Started = "started";
    public const string Dropped = "dropped";

    /// <summary>
    /// The position dispatch is deciding: the ferry waits for a crew to ride
    /// along, or books its own (dispatcher.md: shared ferry seat).
    /// </summary>
    public const string Starting = "starting";

    /// <summary>
    /// Company owning the aircraft; Registration, FromIcao and ToIcao are copied as text so the row
    /// reads on its own.
    /// </summary>
    public Guid CompanyId { get; set; }

    public Guid AircraftId { get; set; }

    /// <summary>
    /// Kept as its own string beside AircraftId, defaulting to empty rather than null.
    /// </summary>
    public string Registration { get; set; } = "";

    /// <summary>
    /// FromIcao and ToIcao both default to empty strings, never null.
    /// </summary>
    public string FromIcao { get; set; } = "";

    public string ToIcao { get; set; } = "";

    /// <summary>The day the ferry departs.</summary>
    public DateTime PlannedUtc { get; set; }

    /// <summary>
    /// The initializer starts every new plan as Planned; Starting, Started and Dropped are only
    /// ever reached by assignment.
    /// </summary>
    public string Status { get; set; } = Planned;

    /// <summary>Block hours to fly.</summary>
    public double BlockHours { get; set; }

    /// <summary>
    /// The ferry crew add-on (ferry-add-ons.md): a ferry crew flies the leg.
    /// </summary>
    public bool ByFerryCrew { get; set; }

    /// <summary>The add-on charge quoted for the leg.</summary>
    public decimal QuotedFee { get; set; }

    /// <summary>
    /// The charter the flown leg runs as. Null on legacy rows.
    /// </summary>
    public Guid? TripId { get; set; }

    /// <summary>Seen by the player.</summary>
    public bool Noticed { get; set; }

    /// <summary>
    /// A remediation leg's banner (shortfall-remediation.md).
    /// </summary>
    public string? Note { get; set; }

    /// <summary>Set on a remediation leg's row: the trip it is for.</summary>
    public Guid? ForTripId { get; set; }

    /// <summary>When the trip the leg is for departs.</summary>
    public DateTime? ForDepartsUtc { get; set; }
}
