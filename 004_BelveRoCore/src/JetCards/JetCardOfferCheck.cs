using BelveRo.Core.Domain;

namespace BelveRo.Core.JetCards;

/// <summary>The facts a client's answer to a jet card offer is judged on.</summary>
public sealed record JetCardOfferCheck(
    double Loyalty,
    int TripsDelivered,
    ClientGroup Group,
    decimal CardPrice,
    decimal? BudgetLeft,
    decimal CompanyEquity,
    decimal CardBalances,
    bool SubchartersOn,
    bool HoldsCard,
    bool ManagedForThem,
    bool OpenOfferAtCompany,
    bool Renewal = false);
