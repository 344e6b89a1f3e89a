/*
 * Turns a seed and a stream number into repeatable random values: uniform, normal, percent chances
 * and spread factors. A seed comes either fresh from NewSeed or from an id through SeedOf.
 */
using System.Security.Cryptography;

namespace BelveRo.Core.Crew;

/// <summary>
/// Counter-based draws for the crew engine: stream n of a leg under seed s is
/// a pure function, so any leg of any trip reports the same value however
/// many others were asked for first - nothing to replay and nothing to consume.
/// </summary>
public static class CrewDraws
{
    /// <summary>
    /// The fixed stream numbers. Normal also reads the stream 1000 above the one it is given.
    /// </summary>
    public const int Airborne = 1;
    public const int Touchdown = 2, Bounce = 3;
    public const int RideVertical = 4, RideLateral = 5;
    public const int Slip = 6, SlipKind = 7;

    public static long NewSeed() => Random.Shared.NextInt64();

    /// <summary>
    /// A seed derived from an id: its two halves combined.
    /// </summary>
    public static long SeedOf(Guid id)
    {
        var b = id.ToByteArray();
        // XOR of the two 8-byte halves, so the same Guid always gives the same seed.
        return BitConverter.ToInt64(b, 0) ^ BitConverter.ToInt64(b, 8);
    }

    /// <summary>splitmix64; good enough for draws.</summary>
    public static double Uniform(long seed, int stream)
    {
        // The stream number is multiplied in after adding 1, so stream 0 still moves the state
        // away from the bare seed.
        var z = unchecked(seed + (long)0x9E3779B97F4A7C15 * (stream + 1));
        z = (z ^ (z >>> 30)) * unchecked((long)0xBF58476D1CE4E5B9);
        z = (z ^ (z >>> 27)) * unchecked((long)0x94D049BB133111EB);
        // The top 53 bits scaled by 2^-53 give a value in [0, 1).
        return ((ulong)(z ^ (z >>> 31)) >>> 11) * (1.0 / (1UL << 53));
    }

    public static double Normal(long seed, int stream)
    {
        var u1 = Uniform(seed, stream);
        var u2 = Uniform(seed, stream + 1000);
        // Box–Muller transform. 1 − u1 lies in (0, 1], so the logarithm is always finite.
        return Math.Sqrt(-2 * Math.Log(1 - u1)) * Math.Cos(2 * Math.PI * u2);
    }

    /// <summary>
    /// A percent of zero or less is never true; 100 or more is always true.
    /// </summary>
    public static bool Chance(long seed, int stream, double percent) =>
        percent > 0 && Uniform(seed, stream) * 100 < percent;

    /// <summary>
    /// For a percent of 10, the factor lies in [0.9, 1.1).
    /// </summary>
    public static double Spread(long seed, int stream, double percent) =>
        1 + (Uniform(seed, stream) * 2 - 1) * percent / 100;
}
