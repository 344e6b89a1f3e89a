/*
 * Compares a plan from an outside planning tool with one charter leg and returns the findings as
 * an immutable record. For sorts each mismatch into either errors or notes. A wrong departure,
 * destination or aircraft type is an error. A staged plan for another leg, a different tail, a
 * plan older than the acceptance, an odd passenger count, a missing alternate or bags too heavy to
 * carry is a note. ShortOfBags builds the bag note and can also be called on its own.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Dispatch;

/// <summary>
/// Does a SimBrief plan look like the leg the charter asked for? SimBrief is a separate tool, so most
/// of these are warnings, not gates: wrong route, wrong airframe, a plan generated before the charter
/// was accepted, or no alternate (which quietly turns a diversion into "unplanned").
/// </summary>
public sealed record OfpCheck(IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings, string? Fuel = null)
{
    /// <summary>
    /// Only errors decide this, so a check full of warnings still passes.
    /// </summary>
    public bool Ok => Errors.Count == 0;

    /// <summary>
    /// Fuel is left null here, and notes are only advisory. Callers read Ok and show both lists.
    /// </summary>
    public static OfpCheck For(
        OfpSummary ofp,
        TripLeg leg,
        Trip trip,
        Aircraft jet,
        AircraftType jetType,
        LuggageShortfall? bagsLeft = null,
        LuggageOptions? luggage = null,
        string? courierTo = null,
        int reliefPilots = 0)
    {
        var problems = new List<string>(); // wrong plan for this trip
        var notes = new List<string>();     // worth a look, but not necessarily wrong

        // Airport codes use exact, case-sensitive comparison, but the aircraft type check below
        // ignores case.
        if (ofp.OriginIcao != leg.FromIcao)
            problems.Add($"OFP departs {ofp.OriginIcao}; this leg departs {leg.FromIcao}.");
        if (ofp.DestinationIcao != leg.ToIcao)
            problems.Add($"OFP goes to {ofp.DestinationIcao}; this leg goes to {leg.ToIcao}.");

        if (!string.Equals(ofp.AircraftIcao, jetType.Icao, StringComparison.OrdinalIgnoreCase))
            problems.Add($"OFP is for a {ofp.AircraftIcao}; your jet is a {jetType.Icao}.");

        // Staged SimBrief flights carry our id.
        var staticId = ofp.StaticId;
        // The id is only compared when it is non-empty and carries the staged prefix. Plans built
        // another way, with no id or a foreign one, get no note.
        if (staticId is { Length: > 0 } id
            && id.StartsWith("WMC_", StringComparison.Ordinal)
            && id != SimBriefDispatchLink.StaticId(leg))
        {
            notes.Add("This OFP was planned from Charter Inc for a different leg. Is it the right plan?");
        }

        // A plan with no registration is not flagged at all.
        if (ofp.Registration is { } tail
            && !string.Equals(tail, jet.Registration, StringComparison.OrdinalIgnoreCase))
            notes.Add($"OFP registration {tail} differs from {jet.Registration}.");

        // Both times must be known. A plan generated at the same moment as the acceptance passes.
        if (ofp.GeneratedUtc is { } generated && trip.AcceptedUtc is { } accepted && generated < accepted)
            notes.Add($"OFP was generated {generated:yyyy-MM-dd HH:mm}Z, before you accepted the trip. Is it the right plan?");

        // A plan may count either the client's party alone or everyone aboard including the pilots;
        // accept either, and note anything else.
        var expectedPaxWithCrew = SimBriefDispatchLink.Passengers(trip, leg, jetType, reliefPilots);
        // If the party is 4 and Passengers returns 6, then plans of 4 or 6 pass, and 5 gets a note
        // ending "pilots".
        if (leg.IsOccupied && ofp.PaxCount is { } paxPlanned
            && paxPlanned != trip.Pax && paxPlanned != expectedPaxWithCrew)
            notes.Add($"OFP plans {paxPlanned} passengers; the client is {trip.Pax} ({expectedPaxWithCrew} with the pilot{(expectedPaxWithCrew - trip.Pax == 1 ? "" : "s")}).");

        // On empty legs the passenger, alternate and bag checks are all skipped.
        if (leg.IsOccupied && ofp.AlternateIcao == null)
            notes.Add("OFP has no alternate: a diversion anywhere will count as unplanned.");

        // Too heavy for the bags that were booked — even with the plan's fuel.
        if (leg.IsOccupied && bagsLeft is not null && luggage is not null && luggage.Enabled)
            notes.Add(ShortOfBags(bagsLeft, jetType, courierTo ?? leg.ToIcao, luggage));

        return new OfpCheck(problems, notes);
    }

    /// <summary>
    /// The note when the plan can't lift the passengers' bags over the trip — how far over, what it
    /// costs to send them by courier and what it costs in loyalty.
    /// </summary>
    public static string ShortOfBags(
        LuggageShortfall s,
        AircraftType jetType,
        string toIcao,
        LuggageOptions o)
    {
        // The loyalty format always shows a sign: −5 prints as "−5" with a minus character, and 0
        // prints as "+0".
        return $"With the plan's fuel the {jetType.DisplayName} can't lift the party and their bags: {Luggage.Kg(s.ShortKg)} over. " +
               $"{Luggage.CourierLine(s)} to {toIcao} at your cost ({Usd.Text(Luggage.CourierUsd(s.LeftKg, o))}), " +
               $"and the client's loyalty {o.BagsLeftLoyalty:+0;−0}. A fuel stop on the way, or less fuel if the plan carries extra, keeps them aboard.";
    }
}
