/*
 * Holds one service ordered for a leg (catering and the like): what it costs and what the client pays.
 */
namespace BelveRo.Core.Domain;

/// <summary>A service ordered for one leg.</summary>
public sealed class LegService : Entity
{
    public string AirportIcao { get; set; } = "";
    public BelveRo.Core.Cabin.CateringLevel? Catering { get; set; }
    public bool Champagne { get; set; }
    public DateTime? ChargedUtc { get; set; }
    public decimal ClientPays { get; set; }
    public Guid CompanyId { get; set; }
    public decimal Cost { get; set; }
    public LegServiceKind Kind { get; set; }
    public Guid LegId { get; set; }
    public Guid TripId { get; set; }
    /// <summary>Whether the company gives it free.</summary>
    public bool OnTheHouse { get; set; }
}
