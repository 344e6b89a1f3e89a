/*
 * Four payment methods; explicit numbers keep each value fixed if reordered.
 */
namespace BelveRo.Data;

public enum PaymentMethod
{
 Cash = 0,
 Loan = 1,
 Lease = 2,
 LeaseToBuy = 3,
}
