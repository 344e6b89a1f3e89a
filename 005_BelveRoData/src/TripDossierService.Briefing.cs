/*
 * The crew brief of one leg: its times (the OFP's out and in where it has them, else the leg's
 * window and block), the report time before departure, the first officer, the FBOs at both ends,
 * the fuel order, the night stop before the next leg, the passenger manifest and the aircraft.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripDossierService : ITripDossierService
{
    /// <summary>The brief of <paramref name="leg"/> of <paramref name="trip"/>, with the OFP's figures where a plan is given.</summary>
    private async Task<CharterBriefing> BriefingAsync(Trip trip, TripLeg leg, OfpDetails? plan, CancellationToken ct)
    {
        await using var db = await naj.CreateDbContextAsync(ct);
        var jetId = leg.AircraftId ?? trip.BookedAircraftId;
        var jet = jetId is null ? null
            : await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == jetId, ct);
        var legs = Itinerary.Of(trip);
        var planned = legs[Math.Clamp(leg.Sequence - 1, 0, legs.Count - 1)];
        var fromOfp = plan?.EstimatedOutUtc is not null && plan.EstimatedInUtc is not null;
        var departs = plan?.EstimatedOutUtc ?? leg.WindowStartUtc ?? planned.WindowStartUtc;
        var block = leg.OfpPlannedBlockMinutes ?? planned.BlockHours * 60;
        var arrives = plan?.EstimatedInUtc ?? departs.AddMinutes(block);
        var foId = trip.BookedFirstOfficerId ?? trip.CopilotId;
        var firstOfficer = foId is null ? null
            : await db.Crew.AsNoTracking().Where(c => c.Id == foId).Select(c => c.Name).FirstOrDefaultAsync(ct);
        var fuel = plan?.PlannedTakeoffFuelLb ?? leg.OfpPlannedRampFuelLb;
        var next = legs.ElementAtOrDefault(leg.Sequence);
        var overnight = next is not null && next.WindowStartUtc.Date > arrives.Date ? $"Night stop at {leg.ToIcao}" : "";
        return new CharterBriefing(departs.AddMinutes(-nak.ReportMinutesBeforeDeparture), departs, arrives, fromOfp,
            firstOfficer ?? "", await FboAtAsync(leg.FromIcao, null, ct), await FboAtAsync(leg.ToIcao, leg.ArrivalFboId, ct),
            fuel is { } lb ? $"{lb:N0} lb" : "", overnight, Manifest.Names(trip, Names(), nat?.Household),
            jet?.Type?.JetCardName ?? "", jet?.Registration ?? "", plan?.RouteDistanceNm ?? planned.DistanceNm, block,
            jet?.Type?.DisplayName ?? "", "");
    }

    /// <summary>The name of the FBO the company would use at <paramref name="icao"/>, keeping <paramref name="keep"/> when it is there.</summary>
    private async Task<string> FboAtAsync(string icao, string? keep, CancellationToken ct)
    {
        var quote = await nai.QuoteAsync(icao, ct);
        var id = FuelService.DefaultFbo(quote, keep);
        return FboName(quote.Prices.FirstOrDefault(p => p.Fbo.Id == id));
    }
}
