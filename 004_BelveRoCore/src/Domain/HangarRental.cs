/*
 * Records one rented storage space for one aircraft at one airport. It is charged monthly and,
 * separately, for each night at home, and its Kind and optional FBO link tell a leased FBO apart
 * from a plain hangar.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// A rented aircraft-storage record at one airport (<c>docs/fbo-and-standing.md</c>
/// → "The FBO model"): an FBO lease references the airport's FBO (<see cref="FboId"/>); a
/// plain hangar leaves it null.
/// </summary>
public sealed class HangarRental : Entity
{
    public Guid CompanyId { get; set; }
    /// <summary>
    /// One aircraft per rental; CompanyId names who pays.
    /// </summary>
    public Guid AircraftId { get; set; }
    public required string AirportIcao { get; set; }

    /// <summary>The monthly rent (<c>docs/fbo-and-standing.md</c> → "Standing").</summary>
    public decimal MonthlyRent { get; set; }

    /// <summary>
    /// StartedUtc opens the rental and EndedUtc closes it. NextPayUtc times the monthly charge and
    /// NightsBilledThroughUtc the nightly one, so the two charges keep separate clocks.
    /// </summary>
    public DateTime StartedUtc { get; set; }

    /// <summary>
    /// The UTC minute the next monthly charge comes due.
    /// </summary>
    public DateTime NextPayUtc { get; set; }

    /// <summary>UTC minute the rental was closed; null while it still stands.</summary>
    public DateTime? EndedUtc { get; set; }

    /// <summary>
    /// The rented kind (<c>docs/fbo-and-standing.md</c> → "The FBO model").
    /// </summary>
    public BelveRo.Core.Facilities.HangarKind Kind { get; set; }

    /// <summary>The leased FBO's id; null on a plain hangar rental.</summary>
    public string? FboId { get; set; }

    /// <summary>The nightly rent (<c>docs/fbo-and-standing.md</c> → "Every at-home night").</summary>
    public decimal NightlyRent { get; set; }

    /// <summary>
    /// Through when nights have been billed (<c>docs/fbo-and-standing.md</c> → "Every
    /// at-home night"); null until the first billing.
    /// </summary>
    public DateTime? NightsBilledThroughUtc { get; set; }
}
