namespace BelveRo.Data;

/// <summary>
/// The tunable terms of an agreement gathered in one record, so the current set and a proposal
/// are compared on the same footing.
/// </summary>
public sealed record AgreementTerms(
    double MinBidPercent,
    double MaxBidPercent,
    double DirectDiscountPercent,
    double FirstCallHours,
    double ReviewEveryDays,
    double MinTakenPercent,
    int TermMonths,
    int MinTrips,
    double RecordDays);
