/*
 * Computes per-tank fuel quantities for a refuel, working only on parallel lists of current
 * gallons and capacities. ToTarget compares the requested total with what is aboard. It passes a
 * top-up to Distribute, which fills each tank in proportion to its free space, and it handles a
 * drain itself by shrinking every tank by one factor. Every path returns a new array and leaves
 * the inputs unchanged.
 */
namespace BelveRo.Core.Fuel;

/// <summary>
/// Pure gallon arithmetic for tank refueling. Per-tank quantities are carried end to
/// end, but only the total matters for pricing and availability, so the distribution below is
/// economically invisible.
/// </summary>
public static class FuelLoading
{
    /// <summary>Free space across all tanks: Σ max(0, capacity − current).</summary>
    public static double FreeGallons(IReadOnlyList<double> current, IReadOnlyList<double> capacity)
        => current.Zip(capacity, (q, c) => Math.Max(0, c - q)).Sum();

    /// <summary>
    /// The per-tank quantities after refueling to <paramref name="targetGallons"/> total.
    /// Topping up (target at or above current) distributes the new gallons in proportion to each
    /// tank's free space. Draining (target below current total) scales every tank down proportionally,
    /// so no unrelated tank is emptied as a side effect.
    /// </summary>
    public static double[] ToTarget(
        IReadOnlyList<double> current, IReadOnlyList<double> capacity, double targetGallons)
    {
        // A target equal to the current total also goes to Distribute, which adds nothing and
        // returns a copy.
        var have = current.Sum();
        if (targetGallons >= have) return Distribute(current, capacity, targetGallons - have);
        // Reached only when the target is below a total that is zero or less, so the tanks come
        // back unchanged.
        if (have <= 0) return current.ToArray();   // empty & draining further: nothing to take
        // A negative target is clamped to zero so tanks empty rather than go negative; tanks of 30
        // and 10 with a target of 20 scale by 0.5 to 15 and 5.
        var scale = Math.Max(0, targetGallons) / have;
        return current.Select(q => q * scale).ToArray();
    }

    /// <summary>
    /// Distribute <paramref name="addGallons"/> across tanks in proportion to EACH TANK's own free
    /// space — no tank ever exceeds its capacity. If the amount exceeds the total free space, every
    /// tank tops off and the surplus is not loaded. A tank already at capacity simply gets none.
    /// </summary>
    public static double[] Distribute(
        IReadOnlyList<double> current, IReadOnlyList<double> capacity, double addGallons)
    {
        // Only this path checks that the lists match; the draining path in ToTarget never reads
        // the capacities.
        if (current.Count != capacity.Count)
            throw new ArgumentException("One capacity per tank is required.");
        // An overfull tank counts as zero free space, so it keeps its excess and gets nothing
        // added.
        var free = current.Select((q, i) => Math.Max(0, capacity[i] - q)).ToArray();
        var totalFree = free.Sum();
        // No free space or a non-positive amount returns a copy of the current quantities
        // unchanged.
        if (totalFree <= 0 || addGallons <= 0) return current.ToArray();
        // With free space of 20 and 60 and 40 gallons to add, the share is 0.5, giving +10 and
        // +30; adding 100 caps the share at 1, tops off both tanks and leaves 20 unloaded.
        var share = Math.Min(addGallons, totalFree) / totalFree;
        return current.Select((q, i) => q + free[i] * share).ToArray();
    }
}
