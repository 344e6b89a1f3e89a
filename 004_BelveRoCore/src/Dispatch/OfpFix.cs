namespace BelveRo.Core.Dispatch;

/// <summary>One waypoint from the OFP's navlog — coordinates are what the globe needs.</summary>
public sealed record OfpFix(
    string Ident,
    string Name,
    double Lat,
    double Lon,
    double? AltitudeFt,
    double? DistanceNm,
    double? TimeTotalMinutes,
    string? Airway,
    string? Type = null,
    string? Stage = null,
    bool IsSidStar = false,
    string? Frequency = null,
    double? WindDirDeg = null,
    double? WindKt = null);
