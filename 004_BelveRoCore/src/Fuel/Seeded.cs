/*
 * Maps a string key through SHA-256 to a repeatable fraction, then scales it to a decimal range,
 * an integer or a list pick.
 */
namespace BelveRo.Core.Fuel;

using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Deterministic market data: the same base + the same day always shows the same price / demand, and the value never jitters while the
/// boss shops. Deterministic per game day -- variation, not prediction.
/// </summary>
public static class Seeded
{
    public static decimal Unit(string key)
    {
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The first four hash bytes, read as an unsigned integer over 2^32, give a value in [0, 1)
        // that never reaches 1, which keeps Int inside its inclusive max.
        return (decimal)BitConverter.ToUInt32(hash, 0) / 4294967296m;
    }

    public static decimal Range(string key, decimal min, decimal max) => min + (max - min) * Unit(key);

    /// <summary>Inclusive integer in [min, max].</summary>
    public static int Int(string key, int min, int max) => min + (int)Math.Floor(Unit(key) * (max - min + 1));

    public static T Pick<T>(string key, IReadOnlyList<T> items) => items[Int(key, 0, items.Count - 1)];
}
