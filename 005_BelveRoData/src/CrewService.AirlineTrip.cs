/*
 * Quotes an airline trip for an active crew member to another airport, as one part of the crew
 * service. Checks run in a fixed order: the member exists, a destination is given, they are not
 * already travelling, not in training, not already there, not on an open leg, no first-officer
 * objection, and airline travel is configured. Only then are both airports read from a separate
 * world database to price the trip. Every refusal pairs its quote with a null member, so only a
 * priced quote hands back the member for the caller to move.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    /// <summary>Quotes sending an active crew member to another airport by airline. It refuses while they are travelling, in training, on a crew's trip, or when a first officer is needed. Otherwise it gives the distance, ticket, landing time and any nightly away-from-home cost, and returns the member to move.</summary>
    public async Task<(CrewTravelQuote Quote, CrewMember? Sent)> DirectAsync(Guid id, string toIcao, SaveDbContext db, CancellationToken ct)
    {
        // Members of any status other than Active are not found and get the payroll refusal.
        var member = await db.Crew.SingleOrDefaultAsync(x => x.Id == id && x.Status == CrewStatus.Hired, ct);
        if (member is null)
            return (CrewTravelQuote.Refused(id, "", (toIcao ?? "").Trim().ToUpperInvariant(), "That pilot isn't on the payroll."), null);
        var now = Now;
        // Null and blank both normalise to empty, so both give the choose-an-airport refusal.
        var to = (toIcao ?? "").Trim().ToUpperInvariant();
        if (to.Length == 0)
            return (Quote(member, "Choose an airport to send them to."), null);
        // A future ArrivesUtc means they are in the air, with LocationIcao already set to where
        // they will land; a past or missing time counts as landed.
        if (member.ArrivesUtc is { } at && at > now)
            return (Quote(member, string.Create(Inv, $"{member.Name} is travelling already, landing at {member.LocationIcao} {at:ddd dd MMM HH:mm}Z: send them on once they've landed.")), null);
        if (CrewRules.InTraining(member, now))
            return (Quote(member, OnCourse(member)), null);
        if (member.LocationIcao == to)
            return (Quote(member, $"{member.Name} is at {to} already."), null);
        // Any seat on any leg not yet Done or Cancelled blocks the trip.
        if (await db.CrewLegs.AnyAsync(l => (l.CaptainId == member.Id || l.FirstOfficerId == member.Id || l.ReliefPilotId == member.Id || l.ReliefPilot2Id == member.Id) && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled, ct))
            return (Quote(member, $"{member.Name} is on a crew's trip: take it back (Fleet trips) or let it finish first."), null);
        if (await FirstOfficerNeededAsync(db, member, to, ct) is { } needFo)
            return (Quote(member, needFo), null);
        if (_charterOptions is null)
            return (Quote(member, "Airline travel isn't available."), null);
        await using var world = await _world.CreateDbContextAsync(ct);
        // One query loads both airports; origin and destination already differ after the check
        // above.
        var lanes = await world.Airports.AsNoTracking().Where(a => a.Icao == member.LocationIcao || a.Icao == to).ToListAsync(ct);
        var from = lanes.FirstOrDefault(a => a.Icao == member.LocationIcao);
        var toAirport = lanes.FirstOrDefault(a => a.Icao == to);
        if (toAirport is null)
            return (Quote(member, $"{to} isn't in the airport database."), null);
        if (from is null)
            return (Quote(member, $"{member.LocationIcao} isn't in the airport database."), null);
        // Distance is rounded to whole nautical miles before fare and hours use it, so the quoted
        // numbers agree: 412.6 nm becomes 413.
        var nm = Math.Round(GeoMath.DistanceNm(from.Latitude, from.Longitude, toAirport.Latitude, toAirport.Longitude));
        var fare = Travel.TicketUsd(nm, _charterOptions.Freelance);
        var hours = Travel.Hours(nm, _charterOptions.Freelance, false);
        var arrives = now.AddHours(hours);
        // A trip home wins over the nightly cost, and a nightly cost of zero or less adds no text.
        var home = to == member.HomeIcao ? $" Home at {to}: their nights away end once they land." : _crewOptions.Ai.NightAwayUsd > 0m ? $" Away from home ({member.HomeIcao}), each night costs {Usd.Text(_crewOptions.Ai.NightAwayUsd)} in lodging and meals until they're home or flying your trips." : "";
        return (new CrewTravelQuote(member.Id, member.Name, member.LocationIcao, to, nm, fare, now, arrives, string.Create(Inv, $"{member.Name} flies {member.LocationIcao} → {to} by airline: {nm:N0} nm, a {Usd.Text(fare)} ticket, landing {arrives:ddd dd MMM HH:mm}Z (in {hours:0.#} h).") + home, Array.Empty<string>()), member);

        // A refusal for this member, to the airport asked for.
        CrewTravelQuote Quote(CrewMember m, string why) => CrewTravelQuote.Refused(m.Id, m.Name, to, why);
    }
}
