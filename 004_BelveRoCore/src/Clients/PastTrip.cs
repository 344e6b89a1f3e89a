using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>
/// One tail of a settled charter — its id, registration and type.
/// </summary>
public sealed record PastTail(Guid Id, string Registration, string TypeName);

/// <summary>
/// A settled charter: its outcome, the tails that flew it, and how the
/// flying went.
/// </summary>
public sealed record PastTrip(
    Guid TripId,
    DateTime SettledUtc,
    TripOutcome Outcome,
    bool LateWithoutReason,
    IReadOnlyList<PastTail> Tails,
    Guid? CaptainId = null,
    string? CaptainName = null,
    IReadOnlyList<LegServiceKind>? Services = null,
    double? TouchdownFpm = null,
    int Bounces = 0,
    bool Spilled = false,
    IReadOnlyList<CabinRequest>? Missed = null,
    string? DivertedAtIcao = null,
    PastNotice? Notice = null);

/// <summary>
/// How the trip's notice went: whether it was broken, when it was told,
/// when the trip landed, and whether it came early.
/// </summary>
public sealed record PastNotice(
    bool Broken,
    DateTime? ToldUtc,
    DateTime? LandedUtc,
    bool Early);
