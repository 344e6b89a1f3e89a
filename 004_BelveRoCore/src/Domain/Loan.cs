/*
 * Holds a company's loans and its ledger: the loan terms, balance and payments made, and each
 * money movement with its category and what it belongs to.
 */
namespace BelveRo.Core.Domain;

/// <summary>A loan or finance agreement of a company (<c>src/Finance/LoanMath.cs</c>).</summary>
public sealed class Loan : Entity
{
    public Guid? AircraftId { get; set; }
    public decimal AnnualRatePercent { get; set; }
    public decimal Balance { get; set; }
    public DateTime? ClosedUtc { get; set; }
    public Guid CompanyId { get; set; }
    public double? ConditionAtStart { get; set; }
    public decimal Deposit { get; set; }
    public decimal FinalPayment { get; set; }
    public LoanKind Kind { get; set; }
    public int MissedInARow { get; set; }
    public decimal MonthlyPayment { get; set; }
    public DateTime NextDueUtc { get; set; }
    public int PaymentsMade { get; set; }
    public decimal Principal { get; set; }
    public DateTime StartedUtc { get; set; }
    public LoanStatus Status { get; set; }
    public int TermMonths { get; set; }
    public int PeriodDays { get; set; }

    /// <summary>A plan that pays every seven days rather than monthly.</summary>
    public bool IsWeekly => PeriodDays == 7;

    /// <summary>The payments the plan still has to make.</summary>
    public int RemainingMonths => Math.Max(0, TermMonths - PaymentsMade);
}

/// <summary>One money movement in a company's books.</summary>
public sealed class LedgerEntry : Entity
{
    public decimal Amount { get; set; }
    public LedgerCategory Category { get; set; }
    public Guid CompanyId { get; set; }
    public string Description { get; set; } = "";
    public Guid? FlightLogId { get; set; }
    public DateTime OccurredUtc { get; set; }
    public Guid? TripId { get; set; }
    public Guid? AircraftId { get; set; }
    /// <summary>The entry this one mirrors in an owner's books, if any.</summary>
    public Guid? MirrorOfId { get; set; }
}
