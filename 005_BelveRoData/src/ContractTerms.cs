namespace BelveRo.Data;

/// <summary>The terms a contract is offered on: discount, notice, penalties and renewal.</summary>
public sealed record ContractTerms(
    double DiscountPercent,
    double NoticeHours,
    decimal NoticedCancelPenaltyPercent,
    decimal MissedPenaltyPercent,
    int EndAfterMissed,
    double DirectOfferHours,
    double BookDaysAhead,
    double RenewalOnTimePercent,
    double RenewalMaxComfort,
    double MissedLoyalty,
    double NoticedCancelLoyalty);
