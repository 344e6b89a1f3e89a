/*
 * One fee band: a minimum notice in hours and a fee percent.
 */
namespace BelveRo.Core.Clients;

public sealed class CancelFeeBand
{
    public double MinHoursNotice { get; set; }

    public double FeePercent { get; set; }
}
