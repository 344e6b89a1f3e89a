// The trade's gossip (reputation.md: persistent, seeded).
using System;
using BelveRo.Core.Clients;

namespace BelveRo.Core.Domain;

/// <summary>
/// One of the running Reputation lines (reputation.md: standing with the
/// trade, the portal's loyalty meter).
/// </summary>
public sealed class ReputationEvent : Entity
{
    /// <summary>
    /// The persisted cap on Reason, so an edit-window save cannot silently
    /// cut a longer note (charterportal.md: Character counts).
    /// </summary>
    public const int ReasonMax = 200;

	/// <summary>
	/// Company the line belongs to; every row here is scoped to one firm.
	/// </summary>
	public Guid CompanyId { get; set; }

	/// <summary>
	/// The client group this row is filed under; null on a row seeded before
	/// the column went on.
	/// </summary>
	public ClientGroup? Group { get; set; }

    /// <summary>
    /// The game time of the move, by which the running lines are ordered.
    /// </summary>
    public DateTime OccurredUtc { get; set; }

    public double Delta { get; set; }

    public double After { get; set; }

    /// <summary>
    /// Required; unlike Trip.FirstCallReason, this setter stores the text as given, so ReasonMax is
    /// the limit a writer checks or applies, e.g. with TextFit.Cut(reason, ReasonMax).
    /// </summary>
    public required string Reason { get; set; }

    /// <summary>
    /// The trip the line was cut from; null on a worded line and on a
    /// pre-column row.
    /// </summary>
    public Guid? TripId { get; set; }

    /// <summary>
    /// The loyalty move on the row, null when no loyalty line was cut.
    /// </summary>
    public double? LoyaltyDelta { get; set; }

    /// <summary>The loyalty meter's standing after LoyaltyDelta, null beside a null LoyaltyDelta.</summary>
    public double? LoyaltyAfter { get; set; }
}

/// <summary>A rival operator's offer to one of the firm's clients.</summary>
public sealed class RivalOffer : Entity
{
    public Guid CompanyId { get; set; }

    public Guid ClientId { get; set; }

    /// <summary>
    /// ClientName and OperatorName are stored text beside their ids, both defaulting to empty
    /// strings.
    /// </summary>
    public string ClientName { get; set; } = "";

    public Guid OperatorId { get; set; }

    public string OperatorName { get; set; } = "";

    /// <summary>
    /// A double percentage, while Rebate below is decimal money; the two are stored apart.
    /// </summary>
    public double Percent { get; set; }

    /// <summary>
    /// Always set, so every rival offer has an expiry; AnsweredUtc stays null until an answer is
    /// stamped.
    /// </summary>
    public DateTime ExpiresUtc { get; set; }

    public RivalOfferStatus Status { get; set; }

    public DateTime? AnsweredUtc { get; set; }

    public decimal Rebate { get; set; }

    /// <summary>
    /// Nullable and separate from CompanyId.
    /// </summary>
    public Guid? FirmId { get; set; }
}

/// <summary>A school holiday period in one country.</summary>
public sealed class SchoolBreak
{
    /// <summary>
    /// SchoolBreak does not derive from Entity, so its key is this required string rather than an
    /// inherited id.
    /// </summary>
    public required string Id { get; set; }

    public required string CountryCode { get; set; }

    public required string Name { get; set; }

    /// <summary>
    /// Start and End are calendar days as DateOnly, with no time of day or zone attached.
    /// </summary>
    public DateOnly Start { get; set; }

    public DateOnly End { get; set; }

    public bool IsNationwide { get; set; }

    public DateTime FetchedUtc { get; set; }
}

/// <summary>
/// Not an Entity and with no Id of its own; a holiday is told apart by CountryCode and Date.
/// </summary>
public sealed class PublicHoliday
{
    public required string CountryCode { get; set; }

    public DateOnly Date { get; set; }

    public required string Name { get; set; }

    public string? LocalName { get; set; }

    /// <summary>
    /// IsNational here and IsNationwide on SchoolBreak are separate flags on separate types.
    /// </summary>
    public bool IsNational { get; set; }

    public DateTime FetchedUtc { get; set; }
}
