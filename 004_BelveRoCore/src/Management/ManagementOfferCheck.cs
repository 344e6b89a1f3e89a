using System;
using System.Collections.Generic;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Management;

/// <summary>Everything the management-offer decision needs about one customer's standing.</summary>
/// <remarks>
/// The record lets the decision be taken without a database. Callers gather the inputs from
/// points, trips, holdings and the offer history.
///
/// The clock travels in (<see cref="NowUtc"/>), so it is never read inside the decision.
/// </remarks>
public sealed record ManagementOfferCheck(
    int TripsPerYear,
    AircraftClass PreferredClass,
    bool BooksForGroup,
    double Loyalty,
    int TripsFlown,
    int? Band,
    int OpenOffers,
    IReadOnlyList<AircraftClass> ManagedClasses,
    IReadOnlyList<AircraftClass> OwnClasses,
    bool HoldsCard,
    bool AlreadyManaged,
    DateTime? DeclinedUtc,
    DateTime NowUtc,
    bool MoneyOn = true,
    bool TypeInDraw = true);
