using System;
using System.Collections.Generic;

namespace BelveRo.Core.Clients;

/// <summary>A planned network: the industry it runs in and its offices, head office first.</summary>
public sealed record NetworkPlan(
    string Industry,
    IReadOnlyList<NetworkCentre> Offices);

/// <summary>An office's share in a network: the network id, its head office's ICAO, whether this
/// office is that head office, the other offices, and the options it was made with.</summary>
public sealed record NetworkShare(
    Guid NetworkId,
    string HeadOfficeIcao,
    bool IsHeadOffice,
    IReadOnlyList<string> OtherOffices,
    FirmNetworkOptions Options);

/// <summary>A centre a plan named: its city, its ICAO, its region and its GFCI rank.</summary>
public sealed record NetworkCentre(
    string City,
    string Icao,
    string RegionId,
    int GfciRank);
