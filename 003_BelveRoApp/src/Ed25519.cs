/*
 * Ed25519 signature checks (RFC 8032), for the release manifests' signatures: BouncyCastle's
 * implementation, over whole byte arrays. A key that isn't 32 bytes or a signature that isn't 64
 * never verifies.
 */
namespace BelveRo.App;

/// <summary>Checks Ed25519 signatures.</summary>
internal static class Ed25519
{
    public static bool Verify(byte[] publicKey, byte[] message, byte[] signature) =>
        publicKey.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.PublicKeySize
        && signature.Length == Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.SignatureSize
        && Org.BouncyCastle.Math.EC.Rfc8032.Ed25519.Verify(signature, 0, publicKey, 0, message, 0, message.Length);
}
