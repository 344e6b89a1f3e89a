/*
 * Keeps one client's standing with one company: a loyalty score, trip counts, card details,
 * referral timing and the stamps that pace decay and offers. Most timing fields are nullable and
 * stay null until the matching event first happens.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// One client's memory of one company: how taken they are, the trips flown together and the
/// card they carry.
/// </summary>
public sealed class ClientRelation : Entity
{
    /// <summary>
    /// ClientId with CompanyId names the pair this row remembers, so a client dealing with three
    /// companies has three rows.
    /// </summary>
    public Guid ClientId { get; set; }
    public Guid CompanyId { get; set; }
    /// <summary>0..100: this client's memory of this company.</summary>
    public double Loyalty { get; set; }
    public int TripsFlown { get; set; }
    /// <summary>
    /// Counts bad trips in a row, kept apart from the running TripsFlown total.
    /// </summary>
    public int BadTripsInARow { get; set; }
    /// <summary>
    /// Marks a relation gone quiet; it sits beside LastTripUtc and LoyaltyFadedUtc, the stamps that
    /// time the decay.
    /// </summary>
    public bool IsDormant { get; set; }
    /// <summary>
    /// Null until the client has collected the card; CardWords holds what that card says.
    /// </summary>
    public DateTime? CardCollectedUtc { get; set; }
    /// <summary>The words the card carries, in card order.</summary>
    public string? CardWords { get; set; }
    /// <summary>When a referral roll is due for this relation.</summary>
    public DateTime? ReferralDueUtc { get; set; }
    /// <summary>When the last referral roll ran.</summary>
    public DateTime? LastReferralUtc { get; set; }
    /// <summary>Whether one more referral is owed.</summary>
    public bool SecondReferralOwed { get; set; }
    /// <summary>Until when this client has heard bad things of this company.</summary>
    public DateTime? HeardBadUntilUtc { get; set; }
    /// <summary>
    /// What this client has spent with this company over all its years
    /// (<c>docs/clients.md</c> → "Named clients").
    /// </summary>
    public decimal LifetimeSpend { get; set; }
    /// <summary>When a trip last touched this relation — the decay's clock.</summary>
    public DateTime? LastTripUtc { get; set; }
    /// <summary>When this client's loyalty was last taken off by the decay.</summary>
    public DateTime? LoyaltyFadedUtc { get; set; }
    /// <summary>When this client was last offered a card — spaces the offers.</summary>
    public DateTime? CardOfferUtc { get; set; }
    /// <summary>When this client was handed the company's card introduction.</summary>
    public DateTime? CardIntroductionUtc { get; set; }
    /// <summary>When a card vouched for this client.</summary>
    public DateTime? CardVouchUtc { get; set; }
    /// <summary>Until when a first call on this client stays warm.</summary>
    public DateTime? FirstCallUntilUtc { get; set; }
    /// <summary>The operator this client came with, if any.</summary>
    public Guid? CameWithOperatorId { get; set; }
}
