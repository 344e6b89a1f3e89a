// A booked trip offered away to another operator (contracts.md: trip passed
// on, charterportal.md: derecognition).
using System;
using BelveRo.Core.Operators;

namespace BelveRo.Core.Domain;

/// <summary>A booked trip passed to another operator, once or for a route.</summary>
public sealed class PassOnOffer : Entity
{
    public Guid CompanyId { get; set; }

    /// <summary>
    /// A plain Guid, so every offer points at exactly one trip; ClientId below is the nullable
    /// extra.
    /// </summary>
    public Guid TripId { get; set; }

    public Guid OperatorId { get; set; }

    /// <summary>Provenance so kit policies can switch on it.</summary>
    public string OperatorName { get; set; } = "";

    /// <summary>
    /// An enum value, kept apart from Trip.PassOnReason, which is a string the JSON serializer
    /// skips.
    /// </summary>
    public PassOnReason Reason { get; set; }

    /// <summary>
    /// Money as decimal; whether it was set at the partner rate or under the cap is recorded in
    /// Partner, not in the amount.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>The contracts.md partner rate, else the pass-gate cap.</summary>
    public bool Partner { get; set; }

    public DateTime OfferedUtc { get; set; }

    /// <summary>
    /// Non-nullable, so every offer has an expiry; HoldUntilUtc is the separate, optional deadline
    /// used by seeded candidates.
    /// </summary>
    public DateTime ExpiresUtc { get; set; }

    public PassOnStatus Status { get; set; }

    public DateTime? AnsweredUtc { get; set; }

    /// <summary>
    /// Set only on Declined: a switched-aircraft serviceability refusal
    /// (booking.md: refusal path 7), so derecognition reads a serviceability
    /// failure apart from a schedule refusal.
    /// </summary>
    public Guid? AircraftId { get; set; }

    /// <summary>The client of the trip offered away.</summary>
    public Guid? ClientId { get; set; }

	/// <summary>
	/// Seeded candidates only: how long to the bite; past it the trip seats
	/// by default.
	/// </summary>
	public DateTime? HoldUntilUtc { get; set; }
}
