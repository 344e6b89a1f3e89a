/*
 * Caps event ids at 96 characters. Ids that fit are returned unchanged, and longer ones have their
 * tail replaced by a hash of the whole id, so the same long id always maps to the same short one.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelveRo.Core.Events;


/// <summary>
///     Keeps an event id within <see cref="MaxLength" /> characters:
///     an id that fits is left unchanged, a longer one is shortened the same way every time.
/// </summary>
public static class EventIds
{
    /// <summary>The longest id an event is given.</summary>
    public const int MaxLength = 96;

    /// <summary>How many hex digits of the id's hash a shortened id ends with.</summary>
    private const int HashLength = 16;

    /// <summary>
    ///     The id itself when it fits; otherwise its head, a tilde and the start of the whole id's SHA-256 hash,
    ///     so the result is stable run over run and no longer than <see cref="MaxLength" />.
    /// </summary>
    public static string Fit(string id)
    {
        if (id.Length <= MaxLength)
        {
            return id;
        }

        // Takes the first 16 hex digits of the UTF-8 SHA-256 and lowercases them, since
        // Convert.ToHexString yields upper case.
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))).Substring(0, HashLength).ToLowerInvariant();

        // Keeps 96 − 17 = 79 leading characters, then "~" and the 16 digits, for exactly 96 in
        // all.
        return string.Concat(id.AsSpan(0, MaxLength - (1 + hash.Length)), "~", hash);
    }
}
