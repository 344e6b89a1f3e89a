/*
 * Stores one charter's priced quote as immutable positional values, with the optional parts
 * defaulting to zero and the passenger factor to one. Total and Billed are computed from the
 * stored values each time they are read.
 */
namespace BelveRo.Core.Charters;

/// <summary>
/// A charter's price quote: block hours, hourly rate and the amounts that add up to its total.
/// </summary>
public sealed record CharterQuote(
    double EstimatedBlockHours,
    decimal HourlyRate,
    decimal BaseAmount,
    decimal Fees,
    decimal PeakSurcharge,
    string PeakName,
    decimal LongRangeSurcharge = 0m,
    double BilledHours = 0,
    double PassengerFactor = 1,
    int FuelStops = 0,
    int RestStops = 0,
    decimal FuelStopAmount = 0m,
    decimal AugmentedCrewAmount = 0m,
    int ReliefPilots = 0)
{
    /// <summary>
    /// Adds only these four amounts, e.g. 12000 + 800 + 600 + 0 = 13400.
    /// </summary>
    public decimal Total => BaseAmount + Fees + PeakSurcharge + LongRangeSurcharge;

    /// <summary>The hours the fee bills: block if unset.</summary>
    public double Billed => BilledHours > 0 ? BilledHours : EstimatedBlockHours;
}
