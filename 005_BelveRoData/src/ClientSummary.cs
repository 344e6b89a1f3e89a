using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// A row of the Clients index.
/// </summary>
public sealed record ClientSummary(
    Guid Id,
    string Name,
    string Company,
    ClientGroup Group,
    double Loyalty,
    int TripsFlown,
    bool IsDormant,
    DateTime? LastTripUtc,
    /// <summary>
    /// When the client's card was collected, or null when it has not been.
    /// </summary>
    DateTime? CardCollectedUtc = null,
    /// <summary>The four words of the client's card — null when no card prints.</summary>
    string? CardWords = null,
    string Role = "",
    string Industry = "",
    string HomeIcao = "",
    Guid? FirmId = null,
    string? Firm = null,
    string? CardPrint = null);
