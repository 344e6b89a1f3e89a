/*
 * These tests cover the loan arithmetic in LoanMath, including payments, interest per period, due
 * dates, the lease-to-buy balance, whether payments remain, and the credit and blockers the bank
 * gives a company.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Finance;

namespace BelveRo.Tests.Core;

public sealed class FinanceTests
{
    static readonly DateTime Jan1 = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// 12% a year is 1% a month, and 10000 × 0.01 / (1 − 1.01^−12) is 888.49 to the cent.
    /// </summary>
    [Fact]
    public void A_loan_amortizes_to_the_textbook_payment()
        => Assert.Equal(888.49m, LoanMath.MonthlyPayment(10000m, 12m, 12));

    [Fact]
    public void A_weekly_plan_takes_a_fifty_second_of_the_rate_each_period()
    {
        var weekly = new Loan { PeriodDays = 7, AnnualRatePercent = 5.2m };
        // A seven-day period takes 5.2% / 52 = 0.1%, so 10000 owes 10.00 of interest.
        Assert.Equal(10.00m, LoanMath.InterestDue(weekly, 10000m));
        weekly.StartedUtc = Jan1;
        // Due date 2 is two 7-day periods after the start.
        Assert.Equal(Jan1.AddDays(14), LoanMath.DueDate(weekly, 2));
    }

    [Fact]
    public void A_lease_to_buy_owes_the_price_less_the_payments_already_due()
    {
        var lease = new Loan
        {
            Kind = LoanKind.LeaseToBuy, Principal = 12000m, MonthlyPayment = 1000m, TermMonths = 12, StartedUtc = Jan1,
        };
        // Feb 1, Mar 1 and Apr 1 have fallen due by a minute past Apr 1; the zero rate leaves all of each on the price.
        Assert.Equal(9000m, LoanMath.LeaseToBuyBalanceAt(lease, new DateTime(2026, 4, 1, 0, 1, 0, DateTimeKind.Utc)));
        Assert.Equal(0m, LoanMath.LeaseToBuyBalanceAt(lease, Jan1));
    }

    [Fact]
    public void A_lease_with_every_payment_made_has_nothing_due()
    {
        // Payments are due only while fewer than the term's 24 have been made.
        var lease = new Loan { Kind = LoanKind.Lease, Status = LoanStatus.Active, TermMonths = 24, PaymentsMade = 24 };
        Assert.False(LoanMath.HasPaymentsDue(lease));
        lease.PaymentsMade = 23;
        Assert.True(LoanMath.HasPaymentsDue(lease));
    }

    [Fact]
    public void An_overdrawn_company_gets_no_credit_and_is_told_why()
    {
        var o = new FinanceOptions { MinTermYears = 1, MaxTermYears = 10, MinLoanUsd = 1000m, StartingCreditUsd = 50000m };
        // A balance of −1 makes the company overdrawn. Credit drops to zero even with a 100000
        // figure passed in, and the blockers list gives only the overdraft reason.
        Assert.Equal(0m, LoanMath.CreditAvailable(100000m, 0m, -1m, null, Jan1, o));
        Assert.Equal(["The bank won't lend while the company is overdrawn."],
            LoanMath.LoanBlockers(5000m, 5, 50000m, -1m, null, Jan1, o));
    }
}
