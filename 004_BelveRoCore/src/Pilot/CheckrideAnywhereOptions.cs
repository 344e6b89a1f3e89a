/*
 * Holds an on/off flag and two settable hour amounts.
 */
namespace BelveRo.Core.Pilot;

public sealed class CheckrideAnywhereOptions
{
	public bool Enabled { get; set; }

	public double RideHours { get; set; }

	public double WorkHoursPerYear { get; set; }
}
