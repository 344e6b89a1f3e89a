namespace BelveRo.Contracts;

/// <summary>One point-in-time reading of a tracked flight's live state.</summary>
public sealed record FlightLiveState(
    Guid SessionId,
    string Phase,
    bool Suspended,
    string? Interruption,
    string Outcome,
    string? VoidReason,
    DateTime? BlockOutUtc,
    DateTime? TakeoffUtc,
    DateTime? LandingUtc,
    DateTime? BlockInUtc,
    double? TouchdownFpm,
    double? TouchdownG,
    bool TouchdownFinal,
    double Latitude,
    double Longitude,
    double AltitudeFt,
    double GroundSpeedKt,
    double HeadingDeg,
    double? Comfort,
    bool CabinSignOff,
    string? CabinServing,
    IReadOnlyList<string> Warnings,
    DateTime SampleUtc,
    DateTime AtUtc);
