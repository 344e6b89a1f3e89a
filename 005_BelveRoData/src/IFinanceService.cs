/*
 * Declares the loan contract. Quote works locally and synchronously, while QuoteAsync asks the
 * server, and both default rateAdjust to zero. Alongside them sit a read-only state query, taking
 * a loan and repaying one.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;

namespace BelveRo.Data;

/// <summary>
/// The screens' service for loans: what a borrower can take, what the book holds and what a
/// loan will cost.
/// </summary>
public interface IFinanceService
{
    /// <summary>
    /// What a loan of <paramref name="amount"/> over <paramref name="termYears"/> would cost,
    /// worked out locally.
    /// </summary>
    [Online(OnlineRun.Local)]
    LoanQuote Quote(decimal amount, int termYears, decimal rateAdjust = 0m);

    /// <summary>
    /// A loan quote asked of the server. Read only.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<LoanQuote> QuoteAsync(decimal amount, int termYears, decimal rateAdjust = 0m, CancellationToken ct = default);

    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<FinanceState> StateAsync(CancellationToken ct = default);

    /// <summary>
    /// Takes only an amount and a term, without the rateAdjust that the quotes accept.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> TakeLoanAsync(decimal amount, int termYears, CancellationToken ct = default);

    /// <summary>
    /// Names both the loan and the amount to pay against it.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<IReadOnlyList<string>> RepayAsync(Guid loanId, decimal amount, CancellationToken ct = default);
}
