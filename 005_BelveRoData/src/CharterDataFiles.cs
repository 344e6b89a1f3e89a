namespace BelveRo.Data;

/// <summary>Paths to the data files the generator reads.</summary>
public sealed record CharterDataFiles(
    string DestinationsCsv,
    string ClientNamesJson,
    string? RegionsCsv = null,
    string? ArchetypesJson = null,
    string? TeamsCsv = null,
    string? AirlineHubsCsv = null,
    string? InstitutionsCsv = null,
    string? TripMotivesJson = null,
    string? NameCulturesJson = null,
    string? CultureZonesJson = null,
    string? SchoolCalendarsCsv = null,
    string? RecurringEventsCsv = null)
{
    /// <summary>True when the client-pool files are all present.</summary>
    public bool HasClientPool =>
        RegionsCsv is not null && ArchetypesJson is not null && TeamsCsv is not null;
}
