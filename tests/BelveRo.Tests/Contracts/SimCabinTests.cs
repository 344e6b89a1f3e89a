/*
 * A SimCabin record compares by the contents of its live item list, not by which list instance it
 * holds. Two cabins built from separate but equal item lists are equal and share a hash code,
 * while a changed item makes them differ.
 */
using BelveRo.Contracts;

namespace BelveRo.Tests.Contracts;

public sealed class SimCabinTests
{
    /// <summary>
    /// Every field is fixed except the items, so any difference between two cabins built here comes
    /// from the item lists alone.
    /// </summary>
    static SimCabinLive Live(params SimCabinItem[] items) => new(
        "", "Drinks", 10, 20, null, null, 2, 3, null, null, true, true, false, false, "Smooth", "Good",
        1, 0, items.ToList(), new SimCabinLeg(true, 6, "Hot", true, false), new DateTime(2026, 1, 1));

    [Fact]
    public void Two_cabins_with_equal_items_in_other_lists_are_equal()
    {
        var a = new SimCabin(Guid.Empty, DateTime.MinValue, true, "", 0, false, false, false, null, 0, "", "", Live(new SimCabinItem("Meal", "Good", 1)));
        var b = a with { Live = Live(new SimCabinItem("Meal", "Good", 1)) };
        Assert.Equal(a, b);
        Assert.Equal(a.GetHashCode(), b.GetHashCode());
        Assert.NotEqual(a, a with { Live = Live(new SimCabinItem("Meal", "Poor", -1)) });
    }
}
