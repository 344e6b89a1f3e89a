/*
 * Holds one loan's recorded figures and derives how far through its term the loan has progressed
 * from the payments made.
 */
namespace BelveRo.Data;

/// <summary>
/// TermShare divides PaymentsMade by Term, so 3 of 12 gives 0.25, clamped to 0 through 1; a Term of
/// zero or less gives 0.
/// </summary>
public sealed record LoanFigures(
    Guid Id,
    BelveRo.Core.Domain.LoanKind Kind,
    string Registration,
    string TypeName,
    decimal Principal,
    decimal Balance,
    double? RepaidShare,
    int PaymentsMade,
    int Term,
    decimal Payment,
    bool Weekly,
    DateTime NextDueUtc,
    int MissedInARow)
{
    /// <summary>How far through its term the loan is: 0 just opened; 1 repaid.</summary>
    public double TermShare =>
        Term <= 0 ? 0 : Math.Clamp((double)PaymentsMade / Term, 0, 1);
}
