using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Immutable read-model for the save's financial layer: cash, credit, loans and balance sheet.
/// </summary>
public sealed record FinanceState(
    decimal Cash,
    decimal RecentIncome,
    decimal CreditLimit,
    decimal CreditAvailable,
    DateTime? DefaultedUtc,
    IReadOnlyList<Loan> Loans,
    BalanceSheet Sheet,
    decimal LoanRateAdjust = 0,
    int DeliveredTrips = 0);
