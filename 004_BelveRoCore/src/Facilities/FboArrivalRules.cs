/*
 * Picks the fuel desk an arrival is filed under: a named base if there is one, otherwise a
 * weighted pick from a value hashed from the trip id and leg, so the same leg always gets the same
 * desk.
 */
namespace BelveRo.Core.Facilities;

/// <summary>Options for filing arrivals under a fuel desk.</summary>
public sealed class FboArrivalOptions
{
    /// <summary>Whether arrivals are filed at all.</summary>
    public bool Enabled { get; set; } = true;
    /// <summary>How many days an arrival is kept.</summary>
    public int KeepDays { get; set; } = 120;
}

/// <summary>The FBO an arrival is filed under: a named base if there is one,
/// otherwise a stable draw weighted by each desk's share. Pure function; no IO.</summary>
public static class FboArrivalRules
{
    /// <summary>The desk a landing at this airport is filed under. A named base wins, with no draw.</summary>
    /// <param name="tripId">The trip's id the draw is taken from.</param>
    /// <param name="leg">The leg number mixed into the draw.</param>
    public static string? NpcFbo(IReadOnlyList<(string FboId, double Attraction)> shares, Guid tripId, int leg, string? baseFboId = null)
    {
        if (baseFboId is { Length: > 0 } b) return b;
        // Desks with non-positive or non-finite attraction drop out, and when none remain no desk
        // is chosen.
        var ranked = shares.Where(s => s.Attraction > 0 && double.IsFinite(s.Attraction)).ToList();
        var total = ranked.Sum(s => s.Attraction);
        if (total <= 0) return null;
        var point = Draw(tripId, leg) * total;
        foreach (var (id, attraction) in ranked)
            if ((point -= attraction) < 0) return id;
        return ranked[^1].FboId;
    }

    /// <summary>A stable 0..1 value for a trip's leg: two words of the id folded
    /// together and mixed with the leg number.</summary>
    internal static double Draw(Guid id, int leg)
    {
        var bytes = id.ToByteArray();
        var t = BitConverter.ToUInt32(bytes, 4) ^ BitConverter.ToUInt32(bytes, 8);
        // A deterministic, published mixing constant -- not a secret.
        var x = (uint)(t ^ unchecked((uint)(leg + 1) * 2246822507u));
        // Dividing the 32-bit value by 2^32 puts the draw in [0, 1).
        return x / 4.294967296e9;
    }
}
