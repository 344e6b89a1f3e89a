/*
 * Holds one charter contract from offer through award, flying and renewal: route, trip shape,
 * passenger bounds, prices, bidding and award dates, per-outcome occurrence counts, and links to
 * the renewal chain, project and firm. Its individual flights are ContractOccurrence rows and its
 * market bids are ContractBid rows, both keyed by this contract's Id. PricePerOccurrence divides
 * the whole price over Occurrences, and a zero or negative Occurrences gives 0 instead of dividing
 * by zero. It uses Price when that is above zero and OfferPrice otherwise, then rounds to whole
 * units with halves going away from zero. Price 0 with OfferPrice 10,000 over 3 occurrences gives
 * 3,333.33, read as 3,333; Price 10,001 over 2 gives 5,000.5, read as 5,001.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// A contract the company has, won from the market or agreed directly
/// (<c>docs/contracts.md</c>), flown as a series of occurrences.
/// </summary>
public sealed class Contract : Entity
{
    /// <summary>Which of the two ways this agreement was reached.</summary>
    public ContractKind Kind { get; set; }

    /// <summary>
    /// Status moves along with the stamps below it: CompanyId and AwardedUtc stay null until the
    /// contract is won, and EndedUtc marks a taking-down. RenewalOfContractId and
    /// RenewedByContractId link a thread to its neighbours in both directions, so a renewal chain
    /// can be walked forward or back.
    /// </summary>
    public ContractStatus Status { get; set; }

    /// <summary>
    /// A stable identity for the thread. Required, no default, so every construction site
    /// states one.
    /// </summary>
    public required string ContractKey { get; set; }

    /// <summary>
    /// The client this thread is with; null on threads without one.
    /// </summary>
    public Guid? ClientId { get; set; }

    /// <summary>The client's own name where there is one (a team, a business); null for a named person.</summary>
    public string? ClientCompany { get; set; }

    /// <summary>The fare model this thread reads.</summary>
    public ClientGroup ClientGroup { get; set; }

    /// <summary>
    /// The trip shape every occurrence keeps: one-way or return.
    /// </summary>
    public TripType TripType { get; set; }

    /// <summary>
    /// Occurrence 1's requested leg: origin and destination.
    /// </summary>
    public required string OriginIcao { get; set; }
    /// <summary>
    /// Required together with OriginIcao, so every contract built in code names occurrence 1's leg.
    /// Each ContractOccurrence row also carries its own FromIcao and ToIcao.
    /// </summary>
    public required string DestinationIcao { get; set; }

    /// <summary>
    /// <c>FlyingPattern.Serialize</c> output, verbatim (<c>docs/flying.md</c> → "The
    /// pattern shape (v1)"); null where the contract has no pattern.
    /// </summary>
    public string? PatternJson { get; set; }

    /// <summary>
    /// The team the contract is with; null where there is none.
    /// </summary>
    public string? Team { get; set; }

    /// <summary>What the client needs the aircraft to be (<c>docs/offers.md</c>).</summary>
    public AircraftClass MinClass { get; set; }

    /// <summary>Passenger-count constraints (<c>docs/offers.md</c>).</summary>
    public int PaxMin { get; set; }
    /// <summary>
    /// PaxMin and PaxMax bound the passenger count, while each ContractOccurrence stores the count
    /// it actually books in its Pax field. Neither bound is checked against the other here.
    /// </summary>
    public int PaxMax { get; set; }

    /// <summary>Contract length in weeks.</summary>
    public int Weeks { get; set; }

    /// <summary>
    /// The first occurrence's day.
    /// </summary>
    public DateTime StartsUtc { get; set; }

    /// <summary>Last occurrence's day (inclusive).</summary>
    public DateTime EndsUtc { get; set; }

    /// <summary>How many occurrences the contract runs.</summary>
    public int Occurrences { get; set; }

    /// <summary>
    /// The model's comparable fare at the time of the agreement.
    /// </summary>
    public decimal MarketPrice { get; set; }

    /// <summary>
    /// The price at which this thread is offered.
    /// </summary>
    public decimal OfferPrice { get; set; }

    /// <summary>
    /// The committed whole-thread price; <see cref="PricePerOccurrence"/> divides it over the
    /// occurrences.
    /// </summary>
    public decimal Price { get; set; }

    /// <summary>The UTC minute the offer hit the board — newest-first ordering (<c>docs/offers.md</c>).</summary>
    public DateTime PostedUtc { get; set; }

    /// <summary>The company whose private offer this is (<c>docs/offers.md</c> → "Private offers"); null on market rows.</summary>
    public Guid? OfferedToCompanyId { get; set; }
    /// <summary>When a private offer lapses; null on market rows.</summary>
    public DateTime? OfferExpiresUtc { get; set; }

    /// <summary>
    /// When the bidding window shuts; null on threads that never were a market fight.
    /// </summary>
    public DateTime? BidClosesUtc { get; set; }

    /// <summary>The winning company's id (<c>docs/offers.md</c>); null until won.</summary>
    public Guid? CompanyId { get; set; }

    /// <summary>The signing (<c>docs/offers.md</c> → "The life cycle"); null until won.</summary>
    public DateTime? AwardedUtc { get; set; }

    /// <summary>The aircraft flying a won contract; null on open work.</summary>
    public Guid? AircraftId { get; set; }

    /// <summary>The operator serving the thread when the player does not fly it (<c>docs/client-sources.md</c> → "Lifetime").</summary>
    public Guid? OperatorId { get; set; }

    /// <summary>The serving operator's name; set together with <see cref="OperatorId"/>.</summary>
    public string? TakenByOperatorName { get; set; }

    /// <summary>Occurrences flown and on time.</summary>
    public int FlownCount { get; set; }

    /// <summary>Occurrences flown late.</summary>
    public int LateCount { get; set; }

    /// <summary>Occurrences the window passed while the thread was open.</summary>
    public int MissedCount { get; set; }

    /// <summary>Occurrences the player cancelled (<c>docs/client-sources.md</c> → "Running a thread").</summary>
    public int CancelledCount { get; set; }

    /// <summary>Occurrences settled without flying because the client waived (<c>docs/client-sources.md</c> → "Running a thread").</summary>
    public int WaivedCount { get; set; }

    /// <summary>Sum of rated flown occurrences' comfort (<c>docs/client-sources.md</c> → "Satisfaction").</summary>
    public double ComfortTotal { get; set; }

    /// <summary>Rated flown occurrences — the satisfaction mean divides <see cref="ComfortTotal"/> by this (<c>docs/client-sources.md</c> → "Satisfaction").</summary>
    public int ComfortRated { get; set; }

    /// <summary>
    /// The thread this one renews (<c>docs/contracts.md</c> → "Renewal").
    /// </summary>
    public Guid? RenewalOfContractId { get; set; }

    /// <summary>The thread that renewed this one (<c>docs/contracts.md</c> → "Renewal").</summary>
    public Guid? RenewedByContractId { get; set; }

    /// <summary>
    /// When the renewal decision was taken (<c>docs/contracts.md</c> → "Renewal").
    /// </summary>
    public DateTime? RenewalDecidedUtc { get; set; }

    /// <summary>The renewal's note (<c>docs/client-sources.md</c> → "Running a thread").</summary>
    public string? RenewalNote { get; set; }

    /// <summary>
    /// When this contract was taken down (<c>docs/client-sources.md</c> → "Running a thread").
    /// </summary>
    public DateTime? EndedUtc { get; set; }
    /// <summary>The player's words behind the taking-down, if any.</summary>
    public string? EndNote { get; set; }

    /// <summary>
    /// The client project this contract serves under (<c>docs/clients.md</c>); null on every
    /// other thread.
    /// </summary>
    public Guid? ProjectId { get; set; }

    /// <summary>
    /// The firm behind the contract, if any (<c>docs/client-sources.md</c>).
    /// </summary>
    public Guid? FirmId { get; set; }

    /// <summary>
    /// Empty by default rather than null, so display code can show it without a null check.
    /// ClientCompany holds the team or business name where there is one, and ClientId holds the
    /// link.
    /// </summary>
    public string ClientName { get; set; } = "";
    /// <summary>
    /// The region as a plain string key; empty on a contract built without one.
    /// </summary>
    public string RegionId { get; set; } = "";
    /// <summary>The client group's soft requirements as free text (<c>docs/offers.md</c>).</summary>
    public string SoftRequirements { get; set; } = "";

    /// <summary>Unit fare per occurrence — money is decimal end to end (<c>docs/offers.md</c>).</summary>
    public decimal PricePerOccurrence =>
        Occurrences <= 0
            ? decimal.Zero
            : decimal.Round(
                (Price > decimal.Zero ? Price : OfferPrice) / Occurrences,
                0,
                MidpointRounding.AwayFromZero);
}
