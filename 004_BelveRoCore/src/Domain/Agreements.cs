/*
 * Holds the standing arrangements a company makes with firms, clients, owners and other operators:
 * travel agreements and the bids on them, jet cards, the management of an owner's aircraft, the
 * purchase of an operator, and the roadshows a firm sends out. Each row carries its state and the
 * dates the services move it on by; the classes have no behaviour.
 */
namespace BelveRo.Core.Domain;

/// <summary>A firm's travel agreement: a block of hours a year at a percent of the market rate.</summary>
public sealed class TravelAgreement : Entity
{
    public Guid FirmId { get; set; }
    public string FirmName { get; set; } = "";
    public string RegionId { get; set; } = "";
    public string HqIcao { get; set; } = "";
    public string AgreementKey { get; set; } = "";
    public AircraftClass Class { get; set; }
    public double ExpectedHours { get; set; }
    public double BlockHours { get; set; }
    public decimal MarketRate { get; set; }
    /// <summary>The percent of the market rate agreed (or offered).</summary>
    public double Percent { get; set; }
    public AgreementStatus Status { get; set; }
    /// <summary>The company holding it, once won, and the aircraft it is flown with.</summary>
    public Guid? CompanyId { get; set; }
    public Guid? AircraftId { get; set; }
    public Guid? OperatorId { get; set; }
    public Guid? JetCardId { get; set; }
    public Guid? OfferedToCompanyId { get; set; }
    public Guid? PassedByCompanyId { get; set; }
    public Guid? RenewalOfAgreementId { get; set; }
    public DateTime? OfferExpiresUtc { get; set; }
    public DateTime? BidsCloseUtc { get; set; }
    public DateTime? IntroductionDueUtc { get; set; }
    public DateTime? StartsUtc { get; set; }
    public DateTime? EndsUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public DateTime? LastReviewUtc { get; set; }
    public DateTime? NextReviewUtc { get; set; }
    /// <summary>The calls offered and the count reviewed last time, and the reviews it fell short.</summary>
    public int CallsOffered { get; set; }
    public int CallsAtReview { get; set; }
    public int ReviewsUnder { get; set; }
    public string? EndNote { get; set; }
    /// <summary>The holder's name as shown.</summary>
    public string? HolderName { get; set; }
}

/// <summary>One bid on a travel agreement, by the company or a rival operator.</summary>
public sealed class AgreementBid : Entity
{
    public Guid AgreementId { get; set; }
    public string BidderName { get; set; } = "";
    public Guid? CompanyId { get; set; }
    public Guid? OperatorId { get; set; }
    public Guid? AircraftId { get; set; }
    public string AircraftType { get; set; } = "";
    public AircraftClass AircraftClass { get; set; }
    /// <summary>The bid, as a percent of the market rate.</summary>
    public double Percent { get; set; }
    public double Reputation { get; set; }
    public double OnTimePercent { get; set; }
    /// <summary>The bidder's standing with the firm at the close (last quarter's collected revenue).</summary>
    public double Standing { get; set; }
    public DateTime PlacedUtc { get; set; }
    /// <summary>The score the award sorted the bid by, and whether it won.</summary>
    public double Score { get; set; }
    public bool Won { get; set; }
}

/// <summary>A jet card: hours of a class sold to a client or firm at a fixed rate.</summary>
public sealed class JetCard : Entity
{
    public Guid CompanyId { get; set; }
    public JetCardStatus Status { get; set; }
    public JetCardSource Source { get; set; }
    public Guid? ClientId { get; set; }
    public Guid? FirmId { get; set; }
    public Guid? AgreementId { get; set; }
    public string HolderName { get; set; } = "";
    public AircraftClass CardClass { get; set; }
    public int Seats { get; set; }
    public double Hours { get; set; }
    public double HoursLeft { get; set; }
    public decimal RatePerHour { get; set; }
    public decimal Price { get; set; }
    public decimal PeakSurcharge { get; set; }
    public string HomeIcao { get; set; } = "";
    public DateTime? OfferedUtc { get; set; }
    public DateTime? OfferExpiresUtc { get; set; }
    public Guid? OfferTripId { get; set; }
    public DateTime? SoldUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public int CallsFlown { get; set; }
    public int CallsMissed { get; set; }
    public decimal Refunded { get; set; }
    /// <summary>Why the card ended; None while it runs.</summary>
    public BelveRo.Core.JetCards.JetCardEnd End { get; set; }
    public Guid? RenewsCardId { get; set; }
}

/// <summary>The company's management of an owner's aircraft: fee, allowance of owner hours and notice.</summary>
public sealed class ManagementAgreement : Entity
{
    public Guid CompanyId { get; set; }
    public ManagementStatus Status { get; set; }
    public Guid? ClientId { get; set; }
    public Guid? FirmId { get; set; }
    public string OwnerName { get; set; } = "";
    public Guid? AircraftId { get; set; }
    public Guid? ListingId { get; set; }
    public string TypeName { get; set; } = "";
    public string Registration { get; set; } = "";
    public int YearBuilt { get; set; }
    public double AirframeHours { get; set; }
    public double ConditionPercent { get; set; }
    public string BaseIcao { get; set; } = "";
    public decimal FeePerMonth { get; set; }
    /// <summary>The owner's share of charter revenue, in percent.</summary>
    public double SharePercent { get; set; }
    public double AllowanceHours { get; set; }
    public double AllowanceUsedHours { get; set; }
    public DateTime? AllowanceYearFromUtc { get; set; }
    public int MaxDaysAway { get; set; }
    public bool NoPets { get; set; }
    public Guid? PilotId { get; set; }
    public DateTime? OfferedUtc { get; set; }
    public DateTime? OfferExpiresUtc { get; set; }
    public DateTime? StartedUtc { get; set; }
    public DateTime? EndsUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    public DateTime? NextFeeUtc { get; set; }
    public NoticeBy NoticeBy { get; set; }
    public DateTime? NoticeUtc { get; set; }
    public DateTime? LastReviewUtc { get; set; }
    public string? LastReviewJson { get; set; }
    public string? MissesJson { get; set; }
    /// <summary>Why the agreement ended; None while it runs.</summary>
    public BelveRo.Core.Management.ManagementEnd End { get; set; }
}

/// <summary>The company's approach to buy another operator, whole or from its estate.</summary>
public sealed class OperatorDeal : Entity
{
    /// <summary>The states of a deal still in play: approached, asked, countered or under offer.</summary>
    public static readonly IReadOnlySet<OperatorDealStatus> Open = new HashSet<OperatorDealStatus>
    {
        OperatorDealStatus.Approached, OperatorDealStatus.Asked, OperatorDealStatus.Countered, OperatorDealStatus.UnderOffer,
    };
    public Guid CompanyId { get; set; }
    public Guid OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public string RegionId { get; set; } = "";
    public OperatorDealKind Kind { get; set; }
    public OperatorDealStatus Status { get; set; }
    public DateTime ApproachedUtc { get; set; }
    public DateTime? AnswerDueUtc { get; set; }
    public DateTime? RemindedUtc { get; set; }
    public decimal? AskUsd { get; set; }
    public DateTime? AskExpiresUtc { get; set; }
    public decimal FleetValueUsd { get; set; }
    public decimal WorkUsd { get; set; }
    public double LeanPercent { get; set; }
    public decimal? CounterUsd { get; set; }
    public double? CounterOddsPercent { get; set; }
    public DateTime? CounterDueUtc { get; set; }
    public decimal? PriceUsd { get; set; }
    public decimal? DepositUsd { get; set; }
    public bool Financed { get; set; }
    public DateTime? ClosesUtc { get; set; }
    public DateTime? ClosedUtc { get; set; }
    public DateTime? EndedUtc { get; set; }
    /// <summary>The operator's book as it was read, kept as JSON.</summary>
    public string? BookJson { get; set; }
    public string? Note { get; set; }
}

/// <summary>A firm's roadshow: a party of staff and bankers flown round a string of stops.</summary>
public sealed class Roadshow : Entity
{
    public Guid FirmId { get; set; }
    public string FirmName { get; set; } = "";
    public string RegionId { get; set; } = "";
    public string HqIcao { get; set; } = "";
    public string RoadshowKey { get; set; } = "";
    public RoadshowKind Kind { get; set; }
    public RoadshowStatus Status { get; set; }
    public Guid LeadClientId { get; set; }
    /// <summary>The ids of the staff aboard, comma-separated.</summary>
    public string PartyIds { get; set; } = "";
    public int Bankers { get; set; }
    public DateTime StartsUtc { get; set; }
    public DateTime EndsUtc { get; set; }
    public string StopsJson { get; set; } = "";
    public Guid? CompanyId { get; set; }
    public Guid? OperatorId { get; set; }
    public DateTime? PublicLineUtc { get; set; }
    /// <summary>The trip that flies it.</summary>
    public Guid? TripId { get; set; }
}

/// <summary>The world's secret seed, held in one row of the save.</summary>
public sealed class WorldSecretRow
{
    public int Id { get; set; }
    /// <summary>The seed every world roll is drawn from (IWorldSecret.SeedAsync).</summary>
    public long Seed { get; set; }
}
