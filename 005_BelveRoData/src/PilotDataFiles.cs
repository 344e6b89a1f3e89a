/*
 * Groups the files a pilot data import reads into one value.
 */
namespace BelveRo.Data;

/// <summary>
/// Only AircraftRatingsCsv is required; the other four inputs default to null when not given.
/// </summary>
public sealed record PilotDataFiles(string AircraftRatingsCsv,
                                    string? TrainingCentersCsv = null,
                                    string? RegionsCsv = null,
                                    string? AirportTiersCsv = null,
                                    string? NamePartsJson = null);
