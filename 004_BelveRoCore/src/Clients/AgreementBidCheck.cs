namespace BelveRo.Core.Clients;

/// <summary>What is known about one company's bid on a client's agreement.</summary>
public sealed record AgreementBidCheck(
    double Percent,
    bool AircraftFits,
    string? FloorBlocker,
    int RecentClientTrips,
    double CommittedHours,
    double FittingYearHours,
    decimal CompanyWorth,
    bool Sandbox);
