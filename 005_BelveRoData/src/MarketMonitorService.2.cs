/*
 * Nests a private record, visible only within the partial service class.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Reports;

namespace BelveRo.Data;

public sealed partial class MarketMonitorService : IMarketMonitorService
{
  /// <summary>
  /// Record equality means jobs with identical fields compare equal.
  /// </summary>
  private sealed record OpenJob(
    Core.Domain.AircraftClass Class,
    bool IsGig,
    decimal Price,
    double Hours,
    double DistanceNm);
}
