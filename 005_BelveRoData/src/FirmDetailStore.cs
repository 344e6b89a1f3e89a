namespace BelveRo.Data;

/// <summary>
/// One presence row on the network atlas.
/// </summary>
public sealed record FirmNetworkOffice(
    Guid FirmId, string Icao, string RegionId, bool HeadOffice, string Health,
    int KnownPeople, double Standing, bool Preferred);

/// <summary>One group on the roster.</summary>
public sealed record FirmGroupRow(Guid FirmId, string Name, bool Known, bool Head);

/// <summary>One operative on the roster, who they fly for now if anyone.</summary>
public sealed record FirmPerson(
    Guid ClientId, string Name, string Role, double Loyalty, int TripsFlown,
    string Note, Guid? NowAtFirmId = null, string? PreferredOperator = null);

/// <summary>One row of the day ledger.</summary>
public sealed record FirmDateRow(DateTime StartUtc, string Title, string PlaceIcao, string Aboard);

/// <summary>One line of the logbook.</summary>
public sealed record FirmTripRow(
    Guid TripId, Guid ClientId, string ClientName, DateTime DepartsUtc, string Route,
    BelveRo.Core.Domain.TripStatus Status, BelveRo.Core.Domain.TripOutcome Outcome,
    decimal Price);
