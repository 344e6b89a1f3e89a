using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>The active pilot's certificates, logbook, offers and booked checkride, plus cash, location and
/// sandbox state. The one source of "can this aircraft be flown" used by client and server alike (Plan.md).</summary>
// @lat: [[pilots-and-progression#The active pilot and what it unlocks]]
public sealed record PilotState(
    bool IsSandbox,
    IReadOnlySet<string> Held,
    IReadOnlyList<LogbookLine> Logbook,
    IReadOnlyList<RatingOffer> Offers,
    Checkride? Booked,
    // Resume & progression.
    decimal Cash,
    string? Location = null,             // null → "Your aircraft and charts" on the resume banner
    Aircraft? BookedAircraft = null,
    IReadOnlyList<string>? StartProblems = null); // why a just-loaded pilot CAN'T fly today (captured at the Start page);
                                                  // null = nothing wrong (or not a fresh load)
