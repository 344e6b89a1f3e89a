/*
 * Holds the company's handling agreement with one FBO chain: the level held, its status, the
 * offer, start, renewal and end dates, a lockout stamp and the monthly breach tally. Each counted
 * month leaves its result in the LastMonth fields. BreachMonths counts a run of consecutive
 * breached months, so one month that does not breach ends the run.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// The company's handling agreement with an FBO chain (<c>docs/fbo-and-standing.md</c>
/// → "FBO contracts"): a level on the chain's ladder, its offer and standing dates, and the
/// monthly breach count.
/// </summary>
public sealed class FboContract : Entity
{
    /// <summary>
    /// CompanyId names the holding company.
    /// </summary>
    public Guid CompanyId { get; set; }

    /// <summary>The chain's key (<c>docs/fbo-and-standing.md</c> → "Chains and ladders").</summary>
    public required string ChainKey { get; set; }
    /// <summary>
    /// The chain's display name, stored beside ChainKey.
    /// </summary>
    public required string ChainName { get; set; }
    /// <summary>The held (or last held) level.</summary>
    public required string Level { get; set; }
    /// <summary>
    /// Read together with the stamps: OfferedUtc and OfferExpiresUtc frame the offer, StartedUtc
    /// and RenewsUtc the held term, and EndedUtc and EndReason its close.
    /// </summary>
    public FboContractStatus Status { get; set; }

    /// <summary>When the chain offered the contract (<c>docs/logistics.md</c> → "Getting a
    /// chain to offer contracts").</summary>
    public DateTime? OfferedUtc { get; set; }

    public DateTime? OfferExpiresUtc { get; set; }
    /// <summary>
    /// Null until the contract starts.
    /// </summary>
    public DateTime? StartedUtc { get; set; }

    /// <summary>When the contract renews (<c>docs/fbo-and-standing.md</c> → "Chains and ladders").</summary>
    public DateTime? RenewsUtc { get; set; }

    // ------------------------------------------------------------------
    // Breach counting (docs/fbo-and-standing.md → "What a month counts").
    // ------------------------------------------------------------------

    /// <summary>UTC start of the current counting month (<c>docs/logistics.md</c> → "Which months count").</summary>
    public DateTime? MonthFromUtc { get; set; }

    /// <summary>Consecutive months breached (<c>docs/logistics.md</c> → "Which months count").</summary>
    public int BreachMonths { get; set; }

    /// <summary>Uses the company kept with the chain in the last counted month.</summary>
    public int LastMonthKept { get; set; }

    /// <summary>Uses counted in the last counted month.</summary>
    public int LastMonthCounted { get; set; }

    /// <summary>What the last counted month saved (<c>docs/fbo-and-standing.md</c> → "Breaching").</summary>
    public decimal LastMonthSaved { get; set; }

    /// <summary>Whether the last counted month breached (<c>docs/fbo-and-standing.md</c> → "Breaching").</summary>
    public bool LastMonthBreached { get; set; }

    /// <summary>When the contract ended (<c>docs/fbo-and-standing.md</c> → "Chains and ladders").</summary>
    public DateTime? EndedUtc { get; set; }

    /// <summary>Why the contract ended (<c>docs/fbo-and-standing.md</c> → "Chains and ladders").</summary>
    public string? EndReason { get; set; }

    /// <summary>Until when the contract is locked out (<c>docs/fbo-and-standing.md</c>).
    /// Null when there is no lockout.</summary>
    public DateTime? LockoutUntilUtc { get; set; }
}
