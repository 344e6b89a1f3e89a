/*
 * Turns finance settings and loan records into money figures: rates, amortized payments, interest
 * per period, lease-to-buy balances, credit limits, late fees and overdraft interest. Amortization
 * runs in double and is rounded to the cent away from zero, while interest and fees are computed
 * in decimal. The helpers that take a Loan read IsWeekly, PeriodDays and StartedUtc, and
 * LeaseToBuyBalanceAt replays those payments one by one. CreditAvailable and LoanBlockers apply
 * the same overdraft and default-ban tests.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Finance;

/// <summary>The textbook installment math, given the rate and how long.</summary>
public static class LoanMath
{
    /// <summary>The rate for a loan of this many years: the base plus a step per five years, rounded to a hundredth of a percent.</summary>
    public static decimal RatePercent(int termYears, FinanceOptions o) =>
        Math.Round(o.BaseInterestPercent + (o.TermPremiumPercentPer5Years * termYears) / 5.0m, 2);

    /// <summary>The flat monthly payment on an ordinary loan's principal.</summary>
    public static decimal MonthlyPayment(decimal principal, decimal ratePercent, int months) =>
        Payment(principal, ratePercent, months, 12);

    /// <summary>The amortized payment on <paramref name="principal"/> over <paramref name="payments"/> payments, <paramref name="perYear"/> of them a year.</summary>
    public static decimal Payment(decimal principal, decimal ratePercent, int payments, int perYear)
    {
        // With no payments or a non-positive principal there is nothing to spread, so the
        // principal comes back whole, or zero when it is negative, and the division below is
        // avoided.
        if (payments <= 0 || principal <= 0) return Math.Max(0, principal);
        // The annual percent becomes a rate per period; 12% paid monthly is 0.01.
        var periodRate = (double)ratePercent / 100.0 / perYear;
        // At zero rate the principal is split evenly; otherwise the annuity formula applies, so
        // 10000 at 0.01 over 12 payments gives 100 / (1 − 1.01^−12) ≈ 888.49.
        double d = periodRate == 0
            ? (double)principal / payments
            : (double)principal * periodRate / (1 - Math.Pow(1 + periodRate, -payments));
        return Math.Round((decimal)d, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>What must be collected each period so that the balloon left at the end equals <paramref name="finalPayment"/>.</summary>
    public static decimal MonthlyPaymentWithFinal(decimal principal, decimal finalPayment, decimal ratePercent, int months, int perYear = 12)
    {
        if (months <= 0) return 0m;
        var periodRate = (double)ratePercent / 100.0 / perYear;
        // The balloon's present value is taken off the principal before the rest is amortized; at
        // zero rate, 10000 with a 4000 balloon over 12 months gives 6000 / 12 = 500.
        double d = periodRate == 0
            ? ((double)principal - (double)finalPayment) / months
            : (((double)principal - (double)finalPayment / Math.Pow(1 + periodRate, months))
               * periodRate / (1 - Math.Pow(1 + periodRate, -months)));
        // A balloon worth more than the principal would make the payment negative, so the payment
        // is floored at zero.
        return Math.Round((decimal)Math.Max(0, d), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>A month's interest on the balance still owed, to the cent.</summary>
    public static decimal MonthInterest(decimal balance, decimal ratePercent) => PeriodInterest(balance, ratePercent, 12);

    /// <summary>A period's interest at <paramref name="perYear"/> periods a year.</summary>
    public static decimal PeriodInterest(decimal balance, decimal ratePercent, int perYear) =>
        Math.Round(balance * ratePercent / 100m / perYear, 2, MidpointRounding.AwayFromZero);

    // How often a plan pays and what one period's interest is. A loan with
    // PeriodDays set pays every that many days from StartedUtc; weekly plans
    // pay fifty-two times a year, monthly ones twelve.
    public static int PerYear(Loan l) => l.IsWeekly ? 52 : 12;
    /// <summary>
    /// A 12000 balance at 6% on a monthly plan owes 60.00 for the period.
    /// </summary>
    public static decimal InterestDue(Loan l, decimal balance) => PeriodInterest(balance, l.AnnualRatePercent, PerYear(l));
    /// <summary>When the <paramref name="n"/>th payment falls due.</summary>
    public static DateTime DueDate(Loan l, int n) => l.PeriodDays > 0
        ? l.StartedUtc.AddDays(l.PeriodDays * n)
        : l.StartedUtc.AddMonths(n);
    /// <summary>The amortized payment over <paramref name="payments"/> left to pay.</summary>
    public static decimal PaymentOver(Loan l, decimal balance, int payments) => Payment(balance, l.AnnualRatePercent, payments, PerYear(l));
    /// <summary>The principal share of a lease-to-buy payment: the payment less its interest, never cutting into the final payment.</summary>
    public static decimal LeaseToBuyPrincipal(Loan l, decimal balance, decimal interest) =>
        Math.Min(Math.Max(0m, balance - l.FinalPayment), Math.Max(0m, l.MonthlyPayment - interest));
    /// <summary>What is still owed on a lease-to-buy at <paramref name="atUtc"/>: the price less every payment already made, and nothing before the lease begins or after it ends.</summary>
    public static decimal LeaseToBuyBalanceAt(Loan l, DateTime atUtc)
    {
        // Only a lease-to-buy that started before atUtc and was not closed before it carries a
        // balance.
        if (l.Kind != LoanKind.LeaseToBuy || l.StartedUtc >= atUtc || l.ClosedUtc is { } c && c < atUtc) return 0m;
        var balance = l.Principal;
        // Replays each payment due strictly before atUtc, up to TermMonths of them, with interest
        // recomputed on the running balance. A payment due exactly at atUtc is not yet counted.
        for (var n = 1; n <= l.TermMonths && DueDate(l, n) < atUtc; n++)
        {
            var interest = InterestDue(l, balance);
            balance -= LeaseToBuyPrincipal(l, balance, interest);
        }
        return balance;
    }

    /// <summary>What the bank will lend right now.</summary>
    public static decimal CreditAvailable(decimal recentIncome, decimal outstanding,
        decimal cash, DateTime? defaultedUtc, DateTime nowUtc, FinanceOptions o, int deliveredTrips = 0)
    {
        if (cash < 0) return 0; // an overdrawn company gets no more debt
        // A default bars new credit until DefaultBanMonths have passed since its date.
        if (defaultedUtc is { } d && d.AddMonths(o.DefaultBanMonths) > nowUtc) return 0;
        // Debt already held comes off the limit, and owing more than the limit gives zero rather
        // than a negative line.
        return Math.Max(0m, CreditLimit(recentIncome, o, deliveredTrips) - outstanding);
    }

    /// <summary>The most the bank will lend a company with this much revenue and this record.</summary>
    public static decimal CreditLimit(decimal recentIncome, FinanceOptions o, int deliveredTrips = 0) =>
        Math.Round(o.StartingCreditUsd + TrackRecordCredit(deliveredTrips, o)
            + (o.IncomeMultiple * Math.Max(0m, recentIncome)), 0, MidpointRounding.AwayFromZero);

    /// <summary>The bonus credit a company's delivery record buys it.</summary>
    public static decimal TrackRecordCredit(int deliveredTrips, FinanceOptions o) =>
        Math.Min(o.TrackRecordCreditMax, Math.Max(0, deliveredTrips) * o.CreditPerDeliveredTrip);

    /// <summary>The late fee on a payment.</summary>
    public static decimal LateFee(decimal payment, FinanceOptions o) =>
        Math.Max(o.LateFeeMinUsd, Math.Round(payment * o.LateFeePercent / 100m, 2, MidpointRounding.AwayFromZero));

    /// <summary>A plan that still owes a payment: active, and for a lease with at least one payment left.</summary>
    public static bool HasPaymentsDue(Loan loan) =>
        loan.Status == LoanStatus.Active && (loan.Kind != LoanKind.Lease || loan.RemainingMonths != 0);

    /// <summary>Overdraft interest accrued over a span while the company is overdrawn.</summary>
    public static decimal OverdraftInterest(decimal cash, TimeSpan span, FinanceOptions o)
    {
        // Only a negative balance accrues. The interest is simple, on a 365-day year and not
        // rounded: 10000 overdrawn at 18% for 30 days is about 147.95.
        if (cash >= 0) return 0m;
        return -cash * o.OverdraftInterestPercent / 100m * (decimal)span.TotalDays / 365m;
    }

    /// <summary>True for a category that is money in and money out of the bank, not money earned (those report above net profit instead).</summary>
    public static bool IsFinancing(LedgerCategory c) =>
        !Reports.Statements.InProfitAndLoss(c);

    /// <summary>Why the bank will not lend for this loan right now, in the order a player should fix it: an empty list means nothing stands in the way. <paramref name="available"/> is the credit line left, not the account's cash.</summary>
    public static IReadOnlyList<string> LoanBlockers(decimal amount, int termYears, decimal available,
        decimal cash, DateTime? defaultedUtc, DateTime nowUtc, FinanceOptions o)
    {
        // The overdraft and default-ban messages exclude each other, so when both apply only the
        // overdraft is named.
        var why = new List<string>();
        if (cash < 0) why.Add("The bank won't lend while the company is overdrawn.");
        else if (defaultedUtc is { } d && d.AddMonths(o.DefaultBanMonths) > nowUtc)
            why.Add($"After the default on {d:MMM d, yyyy} the bank won't lend until {d.AddMonths(o.DefaultBanMonths):MMM d, yyyy}.");
        if (termYears < o.MinTermYears || termYears > o.MaxTermYears)
            why.Add($"The term is {o.MinTermYears} to {o.MaxTermYears} years.");
        // The credit-line check runs only when the amount meets the minimum and nothing else is
        // listed.
        if (amount < o.MinLoanUsd) why.Add($"The smallest loan is {Usd.Text(o.MinLoanUsd)}.");
        else if (why.Count == 0 && amount > available) why.Add($"You can borrow up to {Usd.Text(available)} now.");
        return why;
    }
}
