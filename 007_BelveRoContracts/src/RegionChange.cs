/*
 * Each change pairs one region's three job-order counts with a Sequence number and UTC time.
 */
namespace BelveRo.Contracts;

public sealed record RegionChange(
    string RegionId,
    long Sequence,
    int Posted,
    int Taken,
    int Removed,
    DateTime AtUtc
);
