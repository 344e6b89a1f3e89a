/*
 * ContractRules works on a contract's scheduled flights. Holds turns a flight into the span it
 * ties up the aircraft. FirstClash compares two flight lists for overlapping holds and returns the
 * earliest clashing pair. DueToBook decides when a scheduled flight falls inside the booking
 * horizon.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Tests.Core;

public sealed class ContractRulesTests
{
    static readonly DateTime Monday = new(2026, 6, 1, 8, 0, 0, DateTimeKind.Utc);
    static readonly CharterOptions Charters = new() { DepartureWindowHours = 1 };

    static ContractOccurrence Flight(DateTime departs, double blockHours = 1, OccurrenceStatus status = OccurrenceStatus.Scheduled)
        => new() { FromIcao = "EGLL", ToIcao = "EDDF", DepartsUtc = departs, BlockHours = blockHours, Status = status };

    /// <summary>
    /// The hold is the one-hour departure window plus the block time, which is raised to a 0.5-hour
    /// floor. 0.2 becomes 0.5, so the aircraft is held for 1.5 hours.
    /// </summary>
    [Fact]
    public void A_flight_holds_the_aircraft_for_its_window_and_at_least_half_an_hour_of_block()
        => Assert.Equal((Monday, Monday.AddHours(1.5)), ContractRules.Holds(Flight(Monday, blockHours: 0.2), Charters));

    [Fact]
    public void The_first_clash_is_the_earliest_flight_another_contract_crowds()
    {
        var later = Flight(Monday.AddHours(5));
        var early = Flight(Monday);
        var yours = Flight(Monday.AddHours(5.5));
        // "later" holds 05:00 to 07:00 and "yours" begins at 05:30, so they overlap. "early" ends
        // at 02:00 and clashes with nothing. The pair comes back in the order of the two argument
        // lists, even though the first list is not sorted.
        Assert.Equal((later, yours), ContractRules.FirstClash([later, early], [yours, Flight(Monday.AddHours(12))], Charters));
    }

    [Fact]
    public void Settled_flights_and_back_to_back_holds_do_not_clash()
    {
        // A hold ending at 10:00 and another starting at 10:00 only touch, which does not count. A
        // flown flight takes no part in the check.
        Assert.Null(ContractRules.FirstClash([Flight(Monday)], [Flight(Monday.AddHours(2))], Charters));
        Assert.Null(ContractRules.FirstClash([Flight(Monday)], [Flight(Monday, status: OccurrenceStatus.Flown)], Charters));
    }

    [Fact]
    public void A_scheduled_flight_is_booked_once_it_departs_within_the_booking_days()
    {
        // Within three days counts as due: two days ahead is due, and four days ahead is not. A
        // flight already booked is not due again.
        var o = new ContractOptions { BookDaysAhead = 3 };
        Assert.True(ContractRules.DueToBook(Flight(Monday.AddDays(2)), Monday, o));
        Assert.False(ContractRules.DueToBook(Flight(Monday.AddDays(4)), Monday, o));
        Assert.False(ContractRules.DueToBook(Flight(Monday.AddDays(2), status: OccurrenceStatus.Booked), Monday, o));
    }
}
