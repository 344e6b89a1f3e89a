/*
 * Defines an immutable purchase quote holding a plane's price, delivery terms and the figures for
 * four ways of paying, from which the amount due up front is worked out.
 */
using System.ComponentModel.DataAnnotations;
using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>
/// Everything a pilot sees for one plane: what it costs and every way to pay.
/// </summary>
public sealed record PurchaseQuote(
    string TypeName, bool IsNew, decimal Price, decimal Value,
    string FromIcao, string ToIcao, double DistanceNm,
    decimal DeliveryFee, int DeliveryDays,
    decimal DownPayment, decimal LoanAmount, decimal LoanRatePercent, decimal LoanMonthlyPayment,
    decimal LeaseMonthly, decimal LeaseDeposit, decimal Cash, decimal CreditAvailable,
    decimal LeaseToBuyMonthly = 0, decimal LeaseToBuyRatePercent = 0,
    decimal LeaseToBuyFinal = 0, decimal LeaseToBuyDeposit = 0, int LeaseToBuyYears = 0,
    double DeliveryHours = 0)
{
    /// <summary>
    /// Each method adds the delivery fee to its own first payment: the full price for cash, the
    /// down payment for a loan, or the matching deposit for either lease. For example, a price of
    /// 100000 with a fee of 5000 gives 105000 for cash. If the lease-to-buy deposit is left at its
    /// default of 0, only the fee is due up front. Any other enum value throws.
    /// </summary>
    public decimal UpFront(PaymentMethod m) => m switch
    {
        PaymentMethod.Cash => Price + DeliveryFee,
        PaymentMethod.Loan => DownPayment + DeliveryFee,
        PaymentMethod.LeaseToBuy => LeaseToBuyDeposit + DeliveryFee,
        PaymentMethod.Lease => LeaseDeposit + DeliveryFee,
        _ => throw new ArgumentOutOfRangeException(nameof(m), "That isn't a way to pay.")
    };
}
