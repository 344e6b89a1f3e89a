/*
 * Immutable records carry competing-offer data: one play's prices, odds, status and deadlines, one
 * action's outcome with its message, and one regular operator's problem with its discount.
 */
namespace BelveRo.Data;
using BelveRo.Core.Clients;
/// <summary>
/// The sweeten and honour deadlines may be absent, and the three trailing ids default to null when
/// a caller omits them.
/// </summary>
public sealed record UndercutPlayInfo(Guid Id, UndercutKind Kind, string Summary, string OperatorName, string ClientName,
    decimal OfferedPrice, decimal Fee, string OddsBand, UndercutStatus Status, DateTime DecidesUtc, DateTime? SweetenUntilUtc,
    double DiscountPercent, DateTime? HonourUntilUtc, Guid? TripId = null, Guid? AircraftId = null, Guid? OperatorId = null);
public sealed record UndercutResult(bool Done, string Message);
public sealed record UndercutRegularInfo(string OperatorName, string Problem, string OddsBand, double Discount);
