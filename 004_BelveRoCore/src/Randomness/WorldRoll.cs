/*
 * Derives repeatable numbers by keying HMAC-SHA256 with the world's seed and hashing the thing's
 * identity and a salt joined by "|". Of turns the digest into a double in [0,1) through Unit. Rng
 * seeds a Random from the first four bytes of the same digest, for a consumer that needs a
 * sequence.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelveRo.Core.Randomness;

/// <summary>
/// A deterministic roll by the world and the thing's own identity: the same world,
/// the same ID and the same salt give the same answer every time, and rerolling one number means
/// bumping its salt. There is no seed to keep alive between plays beyond the world's own, and
/// nothing to rebuild when a structure or an operator's fleet changes.
///
/// Distinct from <see cref="GameRandom.In(GameRandomId, long, string, long)"/>, which keys on
/// (tick, day) and so changes with every advance; nothing here depends on time.
/// </summary>
public static class WorldRoll
{
    /// <summary>
    /// A number in [0,1), the same on every run, of the world given, the thing and the reason.
    /// Different worlds give different numbers from the same IDs.
    /// </summary>
    public static double Of(long seed, Guid id, string salt) => Unit(Mac(seed, $"{id:N}|{salt}"));

    /// <summary>The same, for a thing named as text rather than by ID.</summary>
    public static double Of(long seed, string key, string salt) => Unit(Mac(seed, key + "|" + salt));

    /// <summary>
    /// A Random seeded by the world, the thing and the reason, for the cases where one consumer
    /// wants a sequence of numbers and so walks one whole set in order.
    /// </summary>
    public static Random Rng(long seed, Guid id, string salt) => new(BitConverter.ToInt32(Mac(seed, $"{id:N}|{salt}"), 0));

    /// <summary>The same, for a thing named as text.</summary>
    public static Random Rng(long seed, string key, string salt) => new(BitConverter.ToInt32(Mac(seed, key + "|" + salt), 0));

    /// <summary>
    /// Keeps the top 53 bits of the first eight bytes, which is as many as a double holds exactly,
    /// then scales them by 2^-53, so the result is at least 0 and below 1. A leading value of 2^63
    /// gives 0.5.
    /// </summary>
    private static double Unit(byte[] mac) => (BitConverter.ToUInt64(mac, 0) >> 11) * (1.0 / (1UL << 53));

    private static byte[] Mac(long seed, string message)
    {
        // Zero is the seed record's unset state: a world with no seed has no deterministic
        // constant, and a caller that reached here without one is asking for a wrong answer every
        // time.
        if (seed == 0) throw new ArgumentException("The world's seed is unset (0).", nameof(seed));

        // The key is held in little-endian order, so a given seed yields the same key, and so the
        // same rolls, on any machine.
        byte[] key = BitConverter.GetBytes(seed);
        if (!BitConverter.IsLittleEndian) Array.Reverse(key);

        return HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(message));
    }
}
