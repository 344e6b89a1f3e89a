/*
 * Immutable record for one diversion choice; its generated equality compares Legs by reference.
 */
using System.Collections.Generic;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Happenings;

/// <summary>
/// Nothing here checks the values, such as price or runway range.
/// </summary>
public sealed record RerouteOffer(
    HappeningKind Kind,
    string Icao,
    string Name,
    IReadOnlyList<ItineraryLeg> Legs,
    decimal Price,
    double RunwayFt);
