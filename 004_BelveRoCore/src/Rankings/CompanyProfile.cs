using BelveRo.Core.Companies;

namespace BelveRo.Core.Rankings;

/// <summary>
/// An airline's public profile — CharterChase's company page: identity (name, code, callsign, base,
/// home region), founding, fleet composition, per-service-line tonnage, and where it ranks. Everything
/// is live-derived (the ranks through the platform-wide <see cref="RankingDefinitions"/> /
/// <see cref="RankingQuery"/>); the only authored bits are the base ICAO and a site visual identity
/// (logo, colors, motif) the founder may set — both optional, neither part of the deterministic layer.
/// </summary>
/// <param name="Look">The airline's site look — the founder-chosen visual identity (logo / colors / motif); <c>null</c> until one's chosen. Display-only, non-deterministic — not part of the canonical layer.</param>
public sealed record CompanyProfile(
    Guid Id, string Name, string Code, string Callsign,
    string? BaseIcao, string? RegionId, string? RegionName,
    DateTime FoundedUtc,
    IReadOnlyList<ProfileFleetLine> Fleet,
    double Corporate, double Sports, double Medical, double Vip,
    IReadOnlyList<ProfileRank> Ranks,
    CompanyLook? Look = null);
