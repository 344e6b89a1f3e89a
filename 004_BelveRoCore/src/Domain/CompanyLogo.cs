/*
 * Stores an uploaded logo image under its content hash; Company.LogoImageHash holds the hash of
 * the image in force.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// A custom logo image (<c>docs/logos.md</c> → "Safe intake"), stored once per distinct hash.
/// </summary>
public sealed class CompanyLogo : Entity
{
    public Guid CompanyId { get; set; }
    /// <summary>The content hash of <see cref="Bytes"/>.</summary>
    public string Hash { get; set; } = "";
    /// <summary>The image bytes.</summary>
    public byte[] Bytes { get; set; } = Array.Empty<byte>();
    public DateTime UploadedUtc { get; set; }
}
