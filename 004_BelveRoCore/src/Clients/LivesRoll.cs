/*
 * Builds repeatable random streams for client-life picks. Of and Mixed each hash a client id and a
 * salt string into the seed of a new Random, so one id and salt always replay the same rolls and a
 * different salt gives a separate stream. Weighted picks an index from such a stream.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// Client lives' seeded dice: every pick is seeded from the client and a salt, so it is
/// reproducible and independent of the shared order-dice stream — no new state anywhere.
/// </summary>
internal static class LivesRoll
{
    /// <summary>A deterministic generator seeded from the client and a salt.</summary>
    public static Random Of(Guid id, string salt)
    {
        // A hash over the id bytes, then the salt characters, so the seed is one ordered hash and
        // stays run-to-run stable (string.GetHashCode is salted per process).
        unchecked
        {
            // The hash starts from a fixed value and folds in each id byte in wrapping arithmetic,
            // so the seed depends on the bytes and their order.
            var hash = 41;
            foreach (var b in id.ToByteArray())
                hash = (hash * 31) + b;
            // The salt extends the same hash after the id, so "strength:a" and "strength:b" seed
            // different streams for one client.
            foreach (var c in salt)
                hash = (hash * 31) + c;
            return new Random(hash);
        }
    }

    /// <summary>A generator seeded from the client and a salt through FNV-1a over the salt plus an
    /// avalanche step over the id — run-to-run stable, with uncorrelated rolls for nearby inputs.
    /// </summary>
    public static Random Mixed(Guid id, string salt)
    {
        unchecked
        {
            ulong hash = 14695981039346656037UL; // FNV-1a 64-bit offset basis
            foreach (var c in salt)
                hash = (hash ^ c) * 1099511628211UL; // FNV-1a 64-bit prime

            var b = id.ToByteArray();
            var lo = BitConverter.ToUInt64(b, 0);
            var hi = BitConverter.ToUInt64(b, 8);
            var x = (lo * 0x9E3779B97F4A7C15UL) ^ hi ^ hash;
            x = (x ^ (x >> 30)) * 0xBF58476D1CE4E5B9UL;
            x = (x ^ (x >> 27)) * 0x94D049BB133111EBUL;
            x ^= x >> 31;
            // XORing the upper 32 bits onto the lower ones before the cast lets the whole 64-bit
            // mix reach the int seed.
            return new Random((int)(x ^ (x >> 32)));
        }
    }

    /// <summary>
    /// A negative index from WeightedPick.Index becomes 0, so callers get the first choice.
    /// </summary>
    public static int Weighted(Random r, IReadOnlyList<double> weights) => Math.Max(0, WeightedPick.Index(r, weights));
}
