using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>One leg's answer to the credit measure: stop number, when it starts, whether it
/// answered yes, the hours beyond, the per cent, the loyalty favoured (if any), the reason
/// it gave, and the counter's moment.</summary>
public sealed record TimeLegAnswer(int Stop, DateTime StartUtc, bool Yes, double BeyondHours,
    double CreditPercent, double? FavourLoyalty, string Reason, DateTime CounterUtc);

/// <summary>One trip, answered whole: whether it answered yes, the reason, the legs' answers,
/// the credit per cent and its dollars, the price, the loyalty favoured (if any), the word
/// to give, what is locked, whether it moves, the rebook loyalty and the legs' zones.</summary>
public sealed record TimeQuote(Guid TripId, bool Yes, string Reason,
    IReadOnlyList<TimeLegAnswer> Legs, double CreditPercent, decimal CreditUsd,
    decimal PriceUsd, double? FavourLoyalty, string GiveWord, string Locked, bool Moves,
    double RebookLoyalty = 0, IReadOnlyList<IReadOnlyList<TalkZone>>? Zones = null);

/// <summary>One stop's line on the flight sheet, with the zones of its leg.</summary>
public sealed record SheetLeg(int Stop, string FromIcao, string ToIcao, DateTime StartUtc,
    double BlockHours, string Kind, IReadOnlyList<TalkZone>? Zones);

/// <summary>The aircraft named on a sheet: its id, registration and type.</summary>
public sealed record SheetAircraft(Guid Id, string Registration, string Type);
