namespace BelveRo.Core.Market;

/// <summary>What the pure function hands back for each date.</summary>
public sealed record ForecastFigures(
    DateOnly Date,
    DateTime FromUtc,
    DateTime ToUtc,
    double Expected,
    double Usual,
    IReadOnlyDictionary<string, double> ExpectedByGroup,
    IReadOnlyDictionary<string, double> UsualByGroup,
    int ClientDates,
    IReadOnlyList<string> Reasons);
