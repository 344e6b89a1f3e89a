/*
 * Builds the checkride card for a traffic pattern: a plan line, the next instruction, a tally and
 * one row per goal. Each goal's state picks its tone, its icon and how its note and target are
 * joined.
 */
using System.Collections.Generic;
using System.Linq;
using BelveRo.Core.Pilot;

namespace BelveRo.Data.Views
{
    public sealed record CheckrideGoalRow(string Name, string Note, string Tone, string Icon, bool IsCurrent);

    /// <summary>The circuit being checked, as it stands: the plan, the goals, and the one to make now.
    /// Reads <see cref="PatternView"/>; the plan, the goals, and the next instruction all come from the Core.</summary>
    public sealed record CheckrideCardView(string PlanLine, string Instruction, string Count, IReadOnlyList<CheckrideGoalRow> Goals);

    public static class CheckrideCards
    {
        public static CheckrideCardView Of(PatternView view)
        {
            var p = view.Plan;
            // A missing wind direction reads "calm" whatever the speed, and a direction of 50 is
            // written "050".
            string wind = p.WindFromTrue is int from ? $"wind {from:000}° at {p.WindKt} kt" : "wind calm";
            // The pattern is always described as left-hand.
            string plan = $"Runway {p.Runway.Ident} at {p.AirportIcao} · {wind} · pattern {p.PatternAltitudeFt:N0} ft, {p.PatternAglFt:N0} ft above the field, left-hand";

            // Met and missed goals lead with their note, capitalised, then the target. The current
            // goal shows only "Now:" and its target, and it is the only row marked current. Any
            // other state shows just the target.
            var goals = view.Goals.Select(g => g.State switch
            {
                PatternGoalState.Met  => new CheckrideGoalRow(g.Name, Said(Capital(g.Note), g.Checks), "Good", "IconCheck", false),
                PatternGoalState.Missed => new CheckrideGoalRow(g.Name, Said(Capital(g.Note), g.Checks), "Bad", "IconClose", false),
                PatternGoalState.Current => new CheckrideGoalRow(g.Name, g.Checks is { Length: > 0 } keep ? $"Now: {keep}." : "now", "Accent", "IconPlay", true),
                _                     => new CheckrideGoalRow(g.Name, Said("", g.Checks), "Muted", "IconClockOutline", false),
            }).ToList();

            // The met count comes from the view and is not counted again from the goals.
            return new CheckrideCardView(plan, view.Instruction, $"{view.MetCount} of {view.Goals.Count} goals met", goals);
        }

        /// <summary>Join what was checked with what is being kept, with nothing before the target where
        /// nothing was checked: "Held 500 fpm. Target: 500 fpm." / "Target: 500 fpm.".</summary>
        private static string Said(string went, string checks) => checks.Length == 0 ? went
            : went.Length == 0 ? $"Target: {checks}." : $"{went} Target: {checks}.";

        /// <summary>
        /// An empty string is returned as it is, since it has no first character to raise.
        /// </summary>
        private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
    }
}
