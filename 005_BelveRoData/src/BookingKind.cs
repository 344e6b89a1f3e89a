/*
 * Lists the kinds of booking, each with a fixed integer value.
 */
namespace BelveRo.Data;

public enum BookingKind
{
    Booking = 0,
    Return = 1,
    Tender = 2,
    Contract = 3,
    JetCard = 4,
    Owner = 5,
}
