/*
 * Builds name-based GUIDs the way RFC 4122 version 5 does: SHA-1 over the namespace bytes followed
 * by the UTF-8 name, cut to 16 bytes and tagged with version and variant bits.
 */
using System.Security.Cryptography;
using System.Text;

namespace BelveRo.Core.Seed;

/// <summary>
///     Name-based ids for the seeded content; the same name gives the same id in every process.
/// </summary>
public static class StableGuid
{
    /// <summary>A v5-style namespace of this project's own.</summary>
    public static readonly Guid SeedNamespace = new("6f1d6a52-3c1e-4c55-9a43-0e2b8f0b7a11");

    public static Guid Create(Guid namespaceId, string name)
    {
        var ns = namespaceId.ToByteArray(true);
        var nm = Encoding.UTF8.GetBytes(name);
        var bytes = new byte[ns.Length + nm.Length];
        ns.CopyTo(bytes, 0);
        nm.CopyTo(bytes, ns.Length);

        var hash = SHA1.HashData(bytes).AsSpan(0, 16).ToArray();
        // version 5, RFC 4122 variant
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        return new Guid(hash, true);
    }
}
