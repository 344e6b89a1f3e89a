// One company's sealed bid on an open per-mile tender charter (contracts.md:
// TENDER PROCESS): what it would charge, with which jet, and the score that
// decides the round.
using System;

namespace BelveRo.Core.Domain;

/// <summary>
/// A bid on an open per-mile tender charter (contracts.md: TENDER PROCESS):
/// the player's own bid and one per contracted operator, the lowest score
/// winning the round.
/// </summary>
public sealed class TenderBid : Entity
{
    /// <summary>The charter's Id (documents.md: DIRECT BID QUALIFYING).</summary>
    public Guid TripId { get; set; }

    /// <summary>
    /// Required for every bid; IsPlayer marks the player's own bid, which carries CompanyId, while
    /// an operator's bid carries OperatorId.
    /// </summary>
    public required string BidderName { get; set; }

    public bool IsPlayer { get; set; }

    /// <summary>The player's company; null on an operator's bid.</summary>
    public Guid? CompanyId { get; set; }

    public Guid? OperatorId { get; set; }

    /// <summary>
    /// The player's jet when known; AircraftType and AircraftClass are stored as plain values
    /// beside it.
    /// </summary>
    public Guid? AircraftId { get; set; }

    /// <summary>The jet the bid leads with.</summary>
    public string AircraftType { get; set; } = "";

    public AircraftClass AircraftClass { get; set; }

    /// <summary>
    /// Price is stored apart from Score; the round is ranked by Score, lowest first, so the
    /// cheapest bid does not necessarily win.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>The bidder's reputation at bid time (reputation.md).</summary>
    public double Reputation { get; set; }

    /// <summary>The bid's score; lowest wins.</summary>
    public double Score { get; set; }

    /// <summary>
    /// A stored flag, not computed from Score in this type.
    /// </summary>
    public bool Won { get; set; }

    /// <summary>When the bid was placed in game time, before the round's close.</summary>
    public DateTime PlacedUtc { get; set; }

    /// <summary>
    /// The client who vouched for the bidder on the round; null when no
    /// client had a say.
    /// </summary>
    public Guid? VouchedByClientId { get; set; }

    /// <summary>
    /// VouchedByName is text kept beside VouchedByClientId, and both stay null when no client had a
    /// say.
    /// </summary>
    public string? VouchedByName { get; set; }
}
