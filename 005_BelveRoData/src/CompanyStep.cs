/*
 * Flags for company steps; each is its own bit, so steps combine, and All, 1023, sets all ten.
 */
namespace BelveRo.Data;

[Flags]
public enum CompanyStep
{
    None = 0,
    Deliveries = 1,
    Salaries = 2,
    Facilities = 4,
    WifiPlans = 8,
    Bank = 16,
    EmptyLegs = 32,
    Bookings = 64,
    Happenings = 128,
    Timing = 256,
    ContractFlights = 512,
    All = 1023,
}
