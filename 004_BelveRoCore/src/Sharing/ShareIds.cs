/*
 * Makes random share ids with the cryptographic generator and checks incoming ones against the
 * same alphabet and length.
 */
using System.Security.Cryptography;

namespace BelveRo.Core.Sharing;

/// <summary>
/// The short names a shared flight answers to. Ten letters and digits is enough to be unguessable
/// while staying speakable; the alphabet drops the letters that look like the digits and the ones
/// two people read two ways.
/// </summary>
public static class ShareIds
{
    const string Alphabet = "23456789abcdefghijkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ";
    public const int Length = 10;

    public static string New() => RandomNumberGenerator.GetString(Alphabet, Length);

    /// <summary>
    /// Null gives false rather than throwing, and matching is case-sensitive, since upper and lower
    /// letters are separate symbols.
    /// </summary>
    public static bool IsWellFormed(string id) =>
        id is not null && id.Length == Length && id.All(c => Alphabet.Contains(c));
}
