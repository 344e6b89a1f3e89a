namespace BelveRo.Data;

/// <summary>
/// What a quote for a loan comes out at — the same figures <see cref="LoanFigures"/>
/// reads off a loan already taken, computed for one that's only being asked about.
/// <see cref="TotalInterest"/> is the payments' interest over the term: the
/// out-of-pocket cost of the loan, not the borrowed amount.
/// </summary>
public sealed record LoanQuote(
    decimal Amount,
    int TermYears,
    decimal RatePercent,
    decimal MonthlyPayment,
    decimal TotalInterest);
