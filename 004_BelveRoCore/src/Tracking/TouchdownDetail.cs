namespace BelveRo.Core.Tracking;

/// <summary>
/// Where a touchdown's rate came from, and every figure the pilot can see to compare — so a contested
/// reading can be argued over the receipt: the rate taken, its source, the sim's own reading, the rate
/// worked out from the height above the ground, and the vertical speed.
/// </summary>
public sealed record TouchdownDetail(double Fpm, TouchdownSource Source, double? SimReadingFpm, double? HeightFpm,
    double VerticalSpeedFpm);
