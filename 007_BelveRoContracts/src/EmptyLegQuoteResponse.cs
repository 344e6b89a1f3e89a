/*
 * Quotes an empty leg: route, distance, block hours, full and discounted price, sell chance and
 * blockers.
 */
using System.Collections.Generic;

namespace BelveRo.Contracts;

public sealed record EmptyLegQuoteResponse(
    string FromIcao, string ToIcao, double DistanceNm, double BlockHours,
    decimal FullPrice, decimal Price, double SellChance, IReadOnlyList<string> Blockers);
