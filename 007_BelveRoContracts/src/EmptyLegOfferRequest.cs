/*
 * Requests posting an empty leg to one destination at a percent discount.
 */
using System;

namespace BelveRo.Contracts;

public sealed record EmptyLegOfferRequest(string ToIcao, DateTime DepartsUtc, decimal DiscountPercent);
