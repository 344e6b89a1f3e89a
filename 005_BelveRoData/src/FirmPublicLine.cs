using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// A firm story that travels: its kind, its headline, the firm it is about, the firms it names, the
/// firm it is known through, and optionally who knows it.
/// </summary>
internal sealed record FirmPublicLine(
    string Kind, string Headline, Firm Firm, IReadOnlyList<Firm> Named, Guid KnownThrough,
    IReadOnlyList<Guid>? Knowers = null);
