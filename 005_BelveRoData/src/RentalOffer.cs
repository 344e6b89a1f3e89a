namespace BelveRo.Data;

using System.Collections.Generic;

using BelveRo.Core;

/// <summary>
/// One aircraft offered for hire in the rental browse: who operates it,
/// where it stands and how far away, its daily and hourly rates and the
/// deposit, with optional airframe details. IsListing marks a market
/// listing; IsPlayer marks one of the player's own aircraft.
/// </summary>
public sealed record RentalOffer(
    Guid OperatorAircraftId,
    string OperatorName,
    string TypeName,
    string Registration,
    string LocationIcao,
    double DistanceNm,
    decimal DailyRate,
    decimal HourlyRate,
    decimal Deposit,
    bool IsListing = false,
    bool IsPlayer = false,
    int YearBuilt = 0,
    double AirframeHours = 0,
    double ConditionPercent = 0,
    int? Seats = null,
    IReadOnlyList<string>? Cabin = null
);
