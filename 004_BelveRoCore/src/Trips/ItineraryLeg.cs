namespace BelveRo.Core.Trips;

/// <summary>One leg of an itinerary: where it flies, the window it may fly in, its distance, block time and price.</summary>
public sealed record ItineraryLeg(
    string FromIcao, string ToIcao, DateTime WindowStartUtc, DateTime WindowEndUtc,
    double DistanceNm, double BlockHours, decimal Price);
