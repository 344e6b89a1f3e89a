/*
 * The release the website offers, as its manifest (JSON, camelCase) says: its version, the file's
 * name, size, SHA-256 (lowercase hex) and address, and the Ed25519 signature (Base64) made over
 * those fields (UpdateSignature.Message). Fields a manifest leaves out read as null (Bytes as 0),
 * so the checks in Updates and UpdateSignature refuse it.
 */
namespace BelveRo.App;

/// <summary>One release, as the website's manifest names it.</summary>
public sealed record ReleaseManifest(
    string Version,
    string? File,
    long Bytes,
    string? Sha256,
    string? Url,
    string? Signature);
