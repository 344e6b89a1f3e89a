/*
 * Pairs a planned positioning move with the problems found planning it.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed record PositioningResult(PositioningPlan Plan, IReadOnlyList<string> Problems);
