/*
 * Positional record, so two settlements with equal outcome, amounts and note compare equal.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

public sealed record TripSettlement(TripOutcome Outcome, decimal Revenue, decimal Penalty, string Note);
