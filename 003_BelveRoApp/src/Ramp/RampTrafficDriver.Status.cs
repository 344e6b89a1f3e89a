/*
 * The status line a step of ramp traffic ends on: how many aircraft stand around the player now,
 * at which field, and how many more the step's change still has to bring or take away.
 */
using BelveRo.Core.Ramp;

namespace BelveRo.App.Ramp;

public sealed partial class RampTrafficDriver
{
    private string Showing(RampChange change)
    {
        var line = $"On: {_shown.Count} shown at {_icao}";
        if (change.Create.Count > 0) line += $", {change.Create.Count} to come";
        if (change.Remove.Count > 0) line += $", {change.Remove.Count} to go";
        return line;
    }
}
