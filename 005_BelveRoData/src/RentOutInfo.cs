namespace BelveRo.Data;


using BelveRo.Core;

/// <summary>The rent-out overview of an aircraft: the game's hourly rate and
/// the allowed rate band, the rate set (if any) and why it can't be offered;
/// for a rented aircraft the renter, the since/until window, the pickup
/// airport, hours flown and earnings, and the recall/damage state with
/// whether it can be taken back. OffMarket states why the aircraft is off
/// the market.
/// </summary>
public sealed record RentOutInfo(
    decimal GameHourlyRate,
    decimal LowestRate,
    decimal HighestRate,
    decimal? HourlyRate,
    string CantOffer,
    string? RentedTo = null,
    bool ByPlayer = false,
    DateTime? SinceUtc = null,
    DateTime? UntilUtc = null,
    string? AtIcao = null,
    double HoursFlown = 0,
    decimal EarnedThisRental = 0,
    decimal EarnedInAll = 0,
    bool Recalled = false,
    double DamagePoints = 0,
    bool CanTakeBack = false,
    string? OffMarket = null
);
