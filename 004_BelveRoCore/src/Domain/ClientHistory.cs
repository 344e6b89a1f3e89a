/*
 * Records one dated dealing between a client and, optionally, a company. The finished sentence is
 * kept beside its kind, so a history view can show it without rebuilding the text.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// One remembered dealing with one client. <see cref="Line"/> is a finished phrase, made at the
/// moment it happened, and <see cref="Data"/> carries whatever the kind needs joined to it (an
/// amount, a reason), so the words never have to be unmade.
/// </summary>
public sealed class ClientHistory : Entity
{
    public Guid ClientId { get; set; }
    /// <summary>
    /// Nullable, so an entry can belong to a client alone.
    /// </summary>
    public Guid? CompanyId { get; set; }
    public ClientHistoryKind Kind { get; set; }
    public DateTime AtUtc { get; set; }
    /// <summary>The finished phrase, third person, the client's own English.</summary>
    public string Line { get; set; } = "";
    public string? Data { get; set; }
}
