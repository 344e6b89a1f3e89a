/*
 * Turns a crew member's status text into a chip by testing fixed prefixes in order, where the
 * first match wins. Crew on a trip get the trip chip unless they are travelling, and unmatched
 * text counts as free.
 */
namespace BelveRo.App.Pages;

using BelveRo.Data.Views;

/// <summary>
/// Maps a crew member's current status text (free text like "On duty: Boomerang" or a rest note) to a StateChip:
/// an info chip for crew out on a trip, a muted chip while resting, etc. Read-only. Pure + testable.
/// </summary>
public static class CrewStatusChips
{
    public static Chip Of(string state, bool onCrewTrip)
    {
        // A null status becomes empty, so it ends in the Free chip with "Free" as its last
        // argument.
        string s = state ?? "";
        if (onCrewTrip && !s.StartsWith("Travelling", System.StringComparison.Ordinal))
        {
            return new Chip("On a crew trip", "Info", "IconAirplane", s);
        }

        if (s.StartsWith("On duty", System.StringComparison.Ordinal))
        {
            // "On duty: Boomerang" gives "On duty Boomerang", while "On duty" or "On duty: " alone
            // gives "On duty".
            return new Chip(s.Length > "On duty: ".Length ? "On duty " + s["On duty: ".Length..] : "On duty", "Info", "IconAirplane", s);
        }

        if (s.StartsWith("Travelling", System.StringComparison.Ordinal))
        {
            // "Travelling to Oslo" gives "To Oslo".
            return new Chip(s.Replace("Travelling to ", "To ", System.StringComparison.Ordinal), "Accent", "IconTicketConfirmation", s);
        }

        if (s.StartsWith("Resting", System.StringComparison.Ordinal))
        {
            return new Chip(s, "Muted", "IconClockOutline", s);
        }

        if (s.StartsWith("In training", System.StringComparison.Ordinal))
        {
            return new Chip(s, "Type", "IconSchool", s);
        }

        if (s.StartsWith("Reports", System.StringComparison.Ordinal))
        {
            return new Chip(s, "Info", "IconClockOutline", s);
        }

        return new Chip("Free", "Good", "", s.Length > 0 ? s : "Free");
    }
}
