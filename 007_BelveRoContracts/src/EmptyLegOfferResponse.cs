/*
 * Describes a posted empty-leg offer. ClosedUtc and TripId are nullable, so either may be absent.
 */
using System;

namespace BelveRo.Contracts;

public sealed record EmptyLegOfferResponse(
    Guid Id, Guid AircraftId, string FromIcao, string ToIcao,
    DateTime DepartsUtc, double DistanceNm,
    decimal FullPrice, decimal DiscountPercent, decimal Price,
    string Status, DateTime PostedUtc, DateTime? ClosedUtc,
    string Note, Guid? TripId);
