/*
 * Holds the flights a contract books and the bids placed on a market contract. Each
 * ContractOccurrence is one dated leg of its contract, with its own route, fares, passenger count,
 * status, settlement and penalty, and a TripId linking the trip a claim created. Each ContractBid
 * is one bidder's whole-contract price, with the Score and Won flag recorded at the award. Several
 * bids, the player's and rivals', can point at the same ContractId.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// One flight a contract books, ordered by <see cref="Sequence"/>.
/// </summary>
public sealed class ContractOccurrence : Entity
{
    /// <summary>
    /// Links back to the owning Contract; Sequence orders the rows within it.
    /// </summary>
    public Guid ContractId { get; set; }
    public Guid? CompanyId { get; set; }
    public int Sequence { get; set; }
    public required string FromIcao { get; set; }
    public required string ToIcao { get; set; }
    /// <summary>
    /// Distance and block hours are stored per occurrence, so each flight carries its own size
    /// rather than sharing the contract's.
    /// </summary>
    public double DistanceNm { get; set; }
    public double BlockHours { get; set; }
    public DateTime DepartsUtc { get; set; }

    /// <summary>The event the occurrence serves (<c>docs/contracts.md</c>); null otherwise.</summary>
    public string? EventId { get; set; }
    public string? EventName { get; set; }

    /// <summary>
    /// The market fare for this occurrence; money is decimal end to end.
    /// </summary>
    public decimal MarketPrice { get; set; }

    /// <summary>
    /// The agreed fare for this occurrence.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>Passenger count the occurrence books for.</summary>
    public int Pax { get; set; }

    public OccurrenceStatus Status { get; set; }

    /// <summary>The trip a claim created; null on open occurrences.</summary>
    public Guid? TripId { get; set; }

    /// <summary>
    /// When this occurrence was settled (<c>docs/contracts.md</c> → "Settlement").
    /// </summary>
    public DateTime? SettledUtc { get; set; }

    /// <summary>The penalty the occurrence carries (<c>docs/contracts.md</c> → "Settlement").</summary>
    public decimal Penalty { get; set; }

    /// <summary>The operator's word for what happened (<c>docs/client-sources.md</c> → "Running a thread").</summary>
    public string? Note { get; set; }
}

/// <summary>
/// A bid on a market contract (<c>docs/offers.md</c> → "The life cycle"): the player's own
/// or a rival's.
/// </summary>
public sealed class ContractBid : Entity
{
    public Guid ContractId { get; set; }
    public required string BidderName { get; set; }
    /// <summary>
    /// Separates the player's bid from rivals' bids; CompanyId and OperatorId say which company or
    /// operator placed it.
    /// </summary>
    public bool IsPlayer { get; set; }

    /// <summary>The bidder's company.</summary>
    public Guid? CompanyId { get; set; }

    /// <summary>Airline bidders: the operator and the tail.</summary>
    public Guid? OperatorId { get; set; }
    public Guid? AircraftId { get; set; }
    public string AircraftType { get; set; } = "";

    public AircraftClass AircraftClass { get; set; }
    /// <summary>The whole-contract bid.</summary>
    public decimal Price { get; set; }

    /// <summary>The bidder company's reputation toward this client group (0..100).</summary>
    public double Reputation { get; set; }

    /// <summary>
    /// The award score recorded for this bid; 0 until scored.
    /// </summary>
    public double Score { get; set; }

    /// <summary>True on the winning bid once the contract is awarded.</summary>
    public bool Won { get; set; }
    /// <summary>
    /// When the bid went in; together with Score and Won, this lets an award be traced afterwards.
    /// </summary>
    public DateTime PlacedUtc { get; set; }
}
