namespace BelveRo.Data;

/// <summary>
/// Immutable record of a single FBO fuel purchase, capturing price/gallon
/// at the time of transaction.
/// </summary>
/// <param name="AirportIcao">Station where the purchase occurred (e.g. "KFLG").</param>
/// <param name="PricePerUsGallon">Per-gallon price at transaction time (USD).</param>
public sealed record FuelPurchase(
    string  AirportIcao,
    string  FboName,
    double  Gallons,
    decimal PricePerUsGallon,
    decimal Total,
    Guid?   TripId);
