/*
 * Turns the service's rows into what the page binds to. Fill rebuilds a choice list and marks the
 * one chosen id. FlownLine strings together whichever actual times a leg has, and Card builds one
 * trip card with its leg rows, tones and diversion text. Leg times print in UTC with the invariant
 * culture.
 */
using System.Collections.ObjectModel;
using BelveRo.Core.Domain;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>Row shaping: the choice lists and the crew-trip cards.</summary>
public partial class FleetTripsPageViewModel
{
    // Plan times, the diversion line, and one leg's times.

    internal static void Fill(
        ObservableCollection<CrewChoiceRow> list, IReadOnlyList<CrewChoice> rows, Guid? chosen)
    {
        // Rebuilds from scratch; a null chosen id, or one not among the rows, leaves nothing
        // chosen.
        list.Clear();
        foreach (var r in rows)
            list.Add(new CrewChoiceRow(r.Id, r.Name, r.Detail, string.Join(" ", r.Problems))
            {
                IsChosen = r.Id == chosen,
            });
    }

    internal static string FlownLine(CrewLegView l)
    {
        // Times appear in flight order and only when set. For example, reported 14:05 and out
        // 14:30 give "flown: reported 14:05Z · out 14:30Z", and no times at all give an empty
        // string.
        var bits = new List<string>();
        if (l.ReportedUtc is { } ru) bits.Add(string.Create(Inv, $"reported {ru:HH:mm}Z"));
        if (l.BlockOutUtc is { } bo) bits.Add(string.Create(Inv, $"out {bo:HH:mm}Z"));
        if (l.TakeoffUtc is { } to) bits.Add(string.Create(Inv, $"off {to:HH:mm}Z"));
        // While the leg is airborne with no block-in yet, the landing time is shown as "landing
        // about"; otherwise it is shown as "on".
        if (l.LandingUtc is { } ln)
            bits.Add(l.Phase == CrewLegPhase.Airborne && l.BlockInUtc is null
                ? string.Create(Inv, $"landing about {ln:HH:mm}Z") : string.Create(Inv, $"on {ln:HH:mm}Z"));
        if (l.BlockInUtc is { } bi) bits.Add(string.Create(Inv, $"in {bi:HH:mm}Z"));
        return bits.Count == 0 ? "" : "flown: " + string.Join(" · ", bits);
    }

    /// <summary>
    /// Cancelled legs are left out of both the leg count and the rows. The diversion text is built
    /// only when the trip has a diversion, and is empty otherwise.
    /// </summary>
    private CrewTripCard Card(CrewTripView c) => new()
    {
        Id = c.TripId,
        Tail = $"{c.Registration} · {AircraftLabels.Name(c.TypeName)}",
        Crew = c.CaptainName + (c.FirstOfficerName is { } fo ? " and " + fo : "")
               + (c.ReliefNames is { Count: > 0 } relief ? ", relief " + string.Join(", ", relief) : ""),
        Remaining = $"{c.Legs.Count(l => l.Phase is not (CrewLegPhase.Done or CrewLegPhase.Landed or CrewLegPhase.Cancelled))} legs to fly",
        Reason = c.ClientName.Length > 0 ? $"{c.Route} for {c.ClientName}" : c.Route,
        State = c.State ?? "",
        SideBySide = c.FirstOfficerName is not null,
        Income = "",
        Legs = c.Legs.Count(l => l.Phase != CrewLegPhase.Cancelled),
        Rows = c.Legs.Where(l => l.Phase != CrewLegPhase.Cancelled).Select(l =>
        {
            // A diverted leg names the field it arrived at and the planned destination it was
            // diverted from.
            var leg = l.FromIcao + " → " + (l.Diverted ? l.ArrivalIcao + " (diverted from " + l.ToIcao + ")" : l.ToIcao);
            var when = string.Create(Inv, $"planned: report {l.PlannedReportUtc:ddd HH:mm}Z · out {l.PlannedBlockOutUtc:HH:mm}Z · off {l.PlannedTakeoffUtc:HH:mm}Z · on {l.PlannedLandingUtc:HH:mm}Z · in {l.PlannedBlockInUtc:HH:mm}Z");
            var flown = FlownLine(l);
            // Tone by phase: Exception warns, Planned is muted, FlightComplete is good, and every
            // other phase takes the accent.
            var tone = l.Phase == CrewLegPhase.Waiting ? "Warn" : l.Phase == CrewLegPhase.Planned ? "Muted"
                : l.Phase == CrewLegPhase.Landed ? "Good" : "Accent";
            return new CrewLegRow(leg, l.State, when, flown, l.Log, tone);
        }).ToList(),
        Diversion = c.DivertedAtIcao is { } at
            ? $"Your crew landed at {at}: choose what happens next"
              + (c.DecisionDueUtc is { } due ? string.Create(Inv, $", or {c.CaptainName} decides at {due:HH:mm}Z.") : ".")
            : "",
        CanResolveDiversion = c.DecisionDueUtc is not null,
        CanRecall = c.CanRecall,
        CanCancel = c.Status == TripStatus.Accepted,
    };
}

/// <summary>One leg of a crew-trip card: the route, its state, the planned and flown
/// times, the log, and the tone it shows in.</summary>
public sealed record CrewLegRow(string Leg, string State, string When, string Flown, IReadOnlyList<string> Log, string Tone);
