/*
 * Holds one discounted sale of a repositioning leg: the aircraft, route, timing, full and
 * discounted prices, status, and the trip a claim created.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// An empty-leg sale offered on the Charter Desk (<c>docs/logistics.md</c> → "Empty-leg"):
/// a repositioning leg sold directly, at a discount.
/// </summary>
public sealed class EmptyLegOffer : Entity
{
    public Guid CompanyId { get; set; }
    public Guid AircraftId { get; set; }

    public required string FromIcao { get; set; }
    public required string ToIcao { get; set; }

    public DateTime DepartsUtc { get; set; }
    public double DistanceNm { get; set; }
    public double BlockHours { get; set; }

    public decimal FullPrice { get; set; }
    /// <summary>
    /// FullPrice, DiscountPercent and Price are stored side by side; nothing in this type computes
    /// Price from the other two.
    /// </summary>
    public decimal DiscountPercent { get; set; }
    public decimal Price { get; set; }

    public EmptyLegStatus Status { get; set; }
    public DateTime PostedUtc { get; set; }
    /// <summary>When the offer was last checked.</summary>
    public DateTime CheckedUtc { get; set; }
    /// <summary>
    /// Null until the offer closes.
    /// </summary>
    public DateTime? ClosedUtc { get; set; }
    public string? Note { get; set; }
    /// <summary>The claim's trip, once one exists.</summary>
    public Guid? TripId { get; set; }
}
