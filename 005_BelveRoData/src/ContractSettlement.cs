/*
 * Pairs a trip settlement with its occurrence status and an optional standing change.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

internal sealed record ContractSettlement(TripSettlement Settlement, OccurrenceStatus Status, ContractStanding? Standing);
