/*
 * What one region's pass of the firms' month did: how many months were due, how many firms
 * counted, how many changed and were removed, and how long it took.
 */
namespace BelveRo.Data;

public sealed record FirmMonthRun(
    string RegionId,
    int Months,
    int Firms,
    int Changed,
    int Removed,
    TimeSpan Elapsed);
