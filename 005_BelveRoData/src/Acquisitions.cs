using System.Text.Json;
using BelveRo.Core.Fleet;
using BelveRo.Core.Operators;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>
/// Snapshot of the carrier used to weigh an acquisition: cash, the recent window's revenue and
/// costs, utilisation, health, regular customers, bookings still to fly, contracts, fleet, crew
/// and the market's bid.
/// </summary>
public sealed record AcquisitionBook(
    decimal Cash,
    decimal WindowRevenue, decimal WindowCosts, double WindowDays, double? UtilizationPercent,
    OperatorHealth? Health, int Regulars, int RegularsInYourRegion, int BookingsToFly,
    // The carrier's contracts, by name.
    IReadOnlyList<string> Contracts,
    // The fleet: each airframe's worth and the standing cost it carries.
    IReadOnlyList<AcquisitionAircraft> Fleet,
    int Captains, int FirstOfficers,
    decimal MarketBid);

/// <summary>One airframe in the fleet — registration, type/model/base, worth, busy, and standing cost.</summary>
public sealed record AcquisitionAircraft(
    string Registration, string TypeName, string Model, string AtIcao, bool Busy,
    decimal Value, decimal? Share, bool Leased, decimal MonthlyCharge);
