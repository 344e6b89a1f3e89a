/*
 * Tracks one firm's account with one company over a risk window, counting the trips kept inside it
 * and the risk level that results.
 */
namespace BelveRo.Core.Domain;

/// <summary>A firm's account with one company (<c>docs/contracts.md</c>;
/// <c>docs/allocation.md</c> → "Purpose — account risk by company").</summary>
public sealed class FirmAccount : Entity
{
    public Guid FirmId { get; set; }
    public Guid CompanyId { get; set; }
    /// <summary>
    /// AtRiskFromUtc to AtRiskUntilUtc is the window that KeptTrips counts over; ResolvedUtc stays
    /// null until the account is settled.
    /// </summary>
    public DateTime AtRiskFromUtc { get; set; }

    /// <summary>The end of the account window (<c>docs/allocation.md</c> → "Purpose — account risk by company").</summary>
    public DateTime AtRiskUntilUtc { get; set; }

    /// <summary>Kept trips in the account window.</summary>
    public int KeptTrips { get; set; }

    /// <summary>The account's risk (<c>docs/contracts.md</c>).</summary>
    public AccountRisk Risk { get; set; }
    public DateTime? ResolvedUtc { get; set; }
}
