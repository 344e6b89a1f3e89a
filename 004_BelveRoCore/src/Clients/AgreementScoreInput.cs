using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The figures a bid on an agreement is scored on.</summary>
public sealed record AgreementScoreInput(
    double Percent,
    AircraftClass BidClass,
    double Reputation,
    double Standing,
    double OnTimePercent);
