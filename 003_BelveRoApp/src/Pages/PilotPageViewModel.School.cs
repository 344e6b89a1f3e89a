/*
 * The checkride card's school rows: where the ride is flown, the aircraft it takes and whether that
 * aircraft is there, and what stops the start right now. The card's own steps follow them.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.App.Pages;

public sealed partial class PilotPageViewModel
{
    /// <summary>The rows that say where the checkride is flown and what it waits on.</summary>
    private static IEnumerable<Fact> SchoolFacts(Checkride booked, string airport, Aircraft? aircraft, string? school,
        IReadOnlyList<string>? startProblems)
    {
        yield return new Fact("Where", school is null ? airport : $"{school} at {airport}", "", "", false);
        if (aircraft is not null)
        {
            var there = string.Equals(aircraft.LocationIcao, airport, StringComparison.OrdinalIgnoreCase);
            yield return new Fact("Aircraft", $"{aircraft.Registration} · {aircraft.Type?.DisplayName}",
                there ? "" : $"at {aircraft.LocationIcao}: fly it to {airport} first", there ? "" : "Warn", false);
        }
        foreach (var problem in startProblems ?? [])
            yield return new Fact("Before you start", problem, "", "Warn", false);
    }
}
