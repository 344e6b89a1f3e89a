/*
 * Gives every stored row a Guid id, created and updated stamps, and a nullable deletion stamp.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// Base type for every persisted aggregate. Bookkeeping per docs/architecture.md: Guid ids, UTC
/// timestamps, soft deletes.
/// </summary>
public abstract class Entity
{
    /// <summary>
    /// Each new instance draws a fresh Guid.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public DateTime CreatedUtc { get; set; }
    public DateTime UpdatedUtc { get; set; }
    public DateTime? DeletedUtc { get; set; }
}
