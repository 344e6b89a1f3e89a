/*
 * Carries a bid: the price offered for one aircraft, identified by Guid.
 */
using System;

namespace BelveRo.Contracts;

public sealed record BidRequest(Guid AircraftId, decimal Price);
