/*
 * Records a client's arrival in one step: it rolls the yearly trip and spend tally, moves the
 * client when the trip is a real move, and advances the last-trip time.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>Travel accounting for a client's calendar: the move itself, the trip tally, the year's spend.</summary>
public static class ClientTravel
{
    /// <summary>A client has arrived — completed a charter, or simply settled. One place every move is
    /// recorded, so the year's tally never disagrees with the wallet that paid for it. UTC, like the
    /// wallet's.</summary>
    /// <param name="spent">What arriving cost the client — zero when someone else's flight brought them (a
    /// flown charter is settled by its invoice, not by this).</param>
    /// <param name="moves"><see langword="false"/> when the trip hasn't actually brought them anywhere: an
    /// open charter heads back to where it started at the turnaround, and arriving at that home isn't a
    /// move they made.</param>
    public static void Record(Client c, string arrivalIcao, DateTime whenUtc, decimal spent = 0m,
        bool moves = true)
    {
        // A later year resets the tally to zero before the count below runs, so this arrival
        // becomes the first trip of the new year.
        if (whenUtc.Year > c.TripYear) { c.TripYear = whenUtc.Year; c.TripsThisYear = 0; c.SpentThisYear = 0m; }
        // An arrival dated before TripYear fails both checks and is not tallied. Negative spend
        // counts as zero, so a spent of -50 adds nothing.
        if (whenUtc.Year == c.TripYear) { c.TripsThisYear++; c.SpentThisYear += Math.Max(0m, spent); }

        if (moves) c.CurrentIcao = arrivalIcao;
        // LastTripUtc only ever moves forward: an earlier timestamp leaves it unchanged.
        if (c.LastTripUtc is not { } last || whenUtc > last) c.LastTripUtc = whenUtc;
    }
}
