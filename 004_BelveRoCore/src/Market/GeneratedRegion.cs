using BelveRo.Core.Fuel;

namespace BelveRo.Core.Market;

/// <summary>One pass-1 region: the Region record the build made, plus the city it was
/// built for and whether it was built for that city as a capital. The in-memory currency
/// between build passes.</summary>
/// <param name="NearestRegionNm">Straight-line nm to the closest of the other built regions,
/// computed after the whole first pass so it can see the later ones.</param>
public sealed record GeneratedRegion(
    Region Region,
    UnCity City,
    bool ForCapital,
    double NearestRegionNm);
