/*
 * Records one charge split into card value, cash and peak surcharge.
 */
namespace BelveRo.Core.JetCards;

public sealed record JetCardDebit(double CardHours, double CashHours, decimal CardValue, decimal Cash, decimal PeakSurcharge)
{
    public decimal Total => CardValue + Cash + PeakSurcharge;
}
