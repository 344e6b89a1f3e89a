/*
 * Builds the exact bytes a release manifest is signed over and verifies an Ed25519 signature on
 * them against public keys embedded as assembly resources. The keys are read once when the type
 * initialises: the main key first, then an optional backup, combined into BuiltInKeys. Updates
 * checks manifests with the list overload of Valid. Valid refuses any manifest that Signable
 * rejects before it looks at the signature, so Message only ever sees single-line fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BelveRo.App;

/// <summary>
/// The update's own trust: the bytes a manifest is signed over, and the check against the public keys the build
/// carries. The private key never leaves Charter Inc's signing seat. That is what keeps anyone else's server from
/// pointing this Charter Inc at its own download: a valid signature is something only that key can make.
/// </summary>
public static class UpdateSignature
{
    /// <summary>The resource holding the main public key — the one an update's manifest must be signed with.</summary>
    public const string KeyResource = "BelveRo.App.update-signing.pub";

    /// <summary>
    /// The resource holding the backup's public key, when one was generated. An update signed with either key is
    /// accepted.
    /// </summary>
    public const string BackupKeyResource = "BelveRo.App.update-signing-backup.pub";

    /// <summary>
    /// The bytes a manifest is signed over, one <c>key=value</c> line each in a fixed order: the version, the file, the
    /// size, the checksum and the download's address. These decide everything about what runs after an update, so
    /// editing any of them voids the signature. One line per field means the signature can be made and checked
    /// anywhere, without depending on the .NET serializer's habits.
    /// </summary>
    public static byte[] Message(ReleaseManifest release)
    {
        // The fixed first line is part of the signed bytes, so a signature made over other text
        // with the same fields doesn't match. The invariant culture writes the size as plain
        // digits, for example bytes=1048576.
        return Encoding.UTF8.GetBytes(
            $"charterinc-update-v1\nversion={release.Version}\nfile={release.File}\nbytes={release.Bytes.ToString(CultureInfo.InvariantCulture)}\n" +
            $"sha256={release.Sha256}\nurl={release.Url}\n");
    }

    /// <summary>
    /// Whether a manifest carries everything its signature is made over, and so can be signed at all. That means one
    /// line for each field, a size that isn't negative, and a well-formed lowercase checksum.
    /// </summary>
    public static bool Signable(ReleaseManifest release)
    {
        // A newline inside a field could shift text into another line of Message, so multi-line
        // fields are refused. Only lowercase hex passes, so a manifest with an uppercase digest
        // fails Valid.
        return OneLine(release.Version)
            && OneLine(release.File)
            && OneLine(release.Url)
            && release.Bytes >= 0
            && release.Sha256 is { Length: 64 } digest
            && digest.All(static c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    private static bool OneLine(string? text)
    {
        // Null and empty both fail, so every signed field carries a value.
        return text is { Length: > 0 } && text.IndexOfAny(['\r', '\n']) < 0;
    }

    /// <summary>The keys from the in-place resources, in order — the main one first, the backup after it; null without the main one (a development build).</summary>
    internal static IReadOnlyList<byte[]>? KeysOf(byte[]? main, byte[]? backup)
    {
        // Without a main key no list is made, even when a backup exists.
        return main is null ? null : backup is null ? [main] : [main, backup];
    }

    /// <summary>The key a resource stream holds: null when the stream is null, empty when it holds nothing usable.</summary>
    internal static byte[]? KeyFrom(Stream? resource)
    {
        if (resource is null)
        {
            return null;
        }
        using var reader = new StreamReader(resource);
        // Unusable text becomes an empty array rather than null. A build whose key resource is
        // broken therefore still gets a non-null key list and isn't treated as a development
        // build.
        return Key(reader.ReadToEnd()) ?? [];
    }

    /// <summary>A public key from its base64 (surrounding whitespace allowed); null when it isn't one.</summary>
    public static byte[]? Key(string base64)
    {
        try
        {
            byte[]? key = Convert.FromBase64String(base64.Trim());
            // Only a 32-byte decoded value is accepted as a key; base64 of any other length gives
            // null.
            return key is { Length: 32 } ? key : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a manifest carries a signature (Ed25519) that the private key behind <paramref name="publicKey"/> made
    /// over exactly its <see cref="Message"/>. Anything else is rejected the same way.
    /// </summary>
    public static bool Valid(ReleaseManifest release, byte[]? publicKey)
    {
        // A missing or empty signature, or a manifest that isn't signable, fails before any
        // decoding.
        if (release.Signature is not { Length: > 0 } text || !Signable(release))
        {
            return false;
        }
        byte[] signature;
        try
        {
            signature = Convert.FromBase64String(text.Trim());
        }
        catch (FormatException)
        {
            return false;
        }
        // A decoded signature of any length other than 64 bytes is refused without calling Verify.
        return signature.Length == 64 && Ed25519.Verify(publicKey, Message(release), signature);
    }

    /// <summary>Whether a manifest is signed with any of <paramref name="publicKeys"/> (the main key first, then the backup) — what an update is checked against.</summary>
    public static bool Valid(ReleaseManifest release, IReadOnlyList<byte[]> publicKeys)
    {
        // Any stops at the first key that verifies, and the main key comes first in the list.
        return publicKeys.Any(key => Valid(release, key));
    }

    /// <summary>The main update key: null when none was built in (a development build), empty when its resource held nothing usable.</summary>
    public static byte[]? BuiltInKey { get; } = KeyFrom(typeof(UpdateSignature).Assembly.GetManifestResourceStream(KeyResource));

    /// <summary>The backup update key, when one was generated — null when not (the main key alone is then what a release must be signed with).</summary>
    public static byte[]? BuiltInBackupKey { get; } = KeyFrom(typeof(UpdateSignature).Assembly.GetManifestResourceStream(BackupKeyResource));

    /// <summary>Every key a release may be signed with — the main one first, the backup after; null when no main one was built in.</summary>
    public static IReadOnlyList<byte[]>? BuiltInKeys { get; } = KeysOf(BuiltInKey, BuiltInBackupKey);
}
