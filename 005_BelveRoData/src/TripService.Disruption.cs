/*
 * Handles what follows a disruption on a trip and the lookups that forecasts need. A reroute
 * rewrites the legs, then inserts them against the leg ids held before. It drops event slots at
 * the booked-to airport when that end closed and joins the crew notes from the optional
 * collaborators into one string. Happenings are applied and judged leg by leg, and their loyalty
 * is folded into the request effects. Forecast helpers cache the fleet, the company and leg
 * distances on the ForecastPass, so one pass reads each only once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Companies;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>Rewrites the trip's legs for a reroute, clears the slots held at the airport it
    /// was booked to, lets the cabin and the event slots follow, and returns the notes for the crew.</summary>
    private async Task<string> RerouteAsync(SaveDbContext db, Trip trip, TripLeg leg, TripHappening h, IReadOnlySet<Guid> before, string bookedTo, bool wasDispatched, HappeningOptions o, CancellationToken ct)
    {
        // Read before the rewrite, so a later null aircraft or type just passes a null class to
        // HoldAsync.
        var jet = await AircraftForAsync(db, trip, ct);
        // The rewrite must come first because numbering and insertion work on the new legs, and
        // InsertNewLegs tells them apart using the ids in before.
        var onward = RerouteRules.Rewrite(trip, leg, h, o, _money);
        AssignFlightNumbers(trip);

        InsertNewLegs(db, trip, before);
        var notes = new List<string>();
        if (wasDispatched) notes.Add($"Dispatch the leg to {leg.ToIcao} again with a new OFP.");

        var weather = h.Kind == HappeningKind.WeatherChoice;
        // This is true only for weather that closes the origin side. For example, weather at the
        // origin skips the slot clearing and _cabins.RerouteAsync but still gets WeatherCarAsync.
        var departure = weather && WeatherChoices.SideOf(h) == ClosedSide.Departure;
        // An airport closure, or weather at the destination side, refreshes the destination runway
        // and frees the slots held at the airport the trip was booked to.
        if (h.Kind == HappeningKind.WeatherChoice || weather && !departure)
        {
            // The runway length is kept unchanged when the new destination is not in the airport
            // table.
            if (_boardTime is { } && (await _boardTime.AirportsAsync(ct)).Item1.TryGetValue(trip.DestinationIcao, out var runway))
                trip.DestinationRunwayFt = runway.LongestHardRunwayFt;
            var closure = await db.EventSlots
                .Where(s => s.TripId == trip.Id && s.AirportIcao == bookedTo).ToListAsync(ct);
            db.EventSlots.RemoveRange(closure);
        }

        if (_cabins is { } && !departure)
            notes.AddRange(await _cabins.RerouteAsync(db, trip, leg, onward, bookedTo, ct));
        if (_cabins is { } && weather)
            notes.AddRange(await _cabins.WeatherCarAsync(
                db, trip, leg, departure, h.OfferIcao, BelveRo.Core.Happenings.HappeningRules.ClosedIcao(h), ct));
        if (_slots is { } && trip.CompanyId is { } company)
            notes.AddRange(await _slots.HoldAsync(db, trip, company, ct, jet?.Type?.Class));

        // Written after the legs change so that the briefing names the new origin and destination.
        trip.Briefing = BelveRo.Core.Trips.BriefingWriter.Write(
            trip, await AirportNameAsync(trip.OriginIcao, ct), await AirportNameAsync(trip.DestinationIcao, ct), trip.Client);

        _log.LogInformation("Trip {Route} rewritten for {Client}'s {Kind}: {Price:N0} USD",
            Itinerary.Route(trip, "->"), trip.ClientName, h.Kind, trip.Price);
        // The notes are joined with single spaces, so no notes gives an empty string.
        return string.Join(" ", notes);
    }

    /// <summary>Applies and judges every happening on the trip and folds their loyalty into
    /// <paramref name="requests"/>, the on-time refusals weighted by the client's patience.</summary>
    private async Task<RequestEffects> WithHappeningsAsync(
        SaveDbContext db, Trip trip, RequestEffects requests, CancellationToken ct)
    {
        var happenings = await db.TripHappenings.Where(h => h.TripId == trip.Id).ToListAsync(ct);
        // With no happenings the incoming effects are returned as they are, even when they are
        // null.
        if (happenings.Count == 0) return requests;

        var o = _happenings ?? new HappeningOptions();
        foreach (var h in happenings)
        {
            var leg = trip.Legs.FirstOrDefault(l => l.Id == h.LegId);
            if (leg is null) continue;                       // a row orphaned by rewriting the legs
            // Only open happenings are applied, each with its default choice, but every one found
            // is judged.
            if (h.IsOpen) HappeningRules.Apply(trip, leg, h, HappeningRules.Default(h), HappeningResolver.Default, Now, o);
            HappeningRules.Judge(h, trip, leg, o);
            // A happening the judging left unjudged is closed with zero loyalty, so it adds
            // nothing.
            if (!h.Judged) { h.Judged = true; h.Loyalty = 0; }
        }
        var loyalty = HappeningRules.Loyalty(happenings);
        var rep = happenings.Where(h => h.Judged && h.Loyalty < 0).Sum(h => h.Loyalty);
        if (rep < 0)
        {
            // The sum of the negative on-time loyalties is scaled by the patience style minus one.
            // For example, a sum of -4 with style 1.5 adds -2, a style of 1 adds nothing, and a
            // style below 1 adds back.
            loyalty += rep * (await StyleAsync(db, trip.ClientId, "Patience", "Late", ct) - 1);
        }
        // A null requests counts as zero loyalty and zero reputation.
        return loyalty == 0 ? requests
            : new RequestEffects((requests?.Loyalty ?? 0) + loyalty, requests?.Reputation ?? 0);
    }

    /// <summary>The late-notice options, or the defaults where none are configured.</summary>
    private LateNoticeOptions LateOptions => _contacts?.LateNotice ?? new LateNoticeOptions();

    /// <summary>The aircraft a forecast flies: the one on the trip's legs or booked for it, else
    /// the company's active aircraft, else the first of the fleet.</summary>
    private static async Task<Aircraft?> ForecastAircraftAsync(
        SaveDbContext db, Trip trip, ForecastPass pass, CancellationToken ct)
    {
        // The ??= loads the fleet once per pass and reuses it.
        var fleet = pass.Fleet ??= await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .ToDictionaryAsync(a => a.Id, ct);
        // The first leg that carries an aircraft wins, then the booked aircraft. An id missing
        // from the fleet returns null instead of falling through.
        var onTrip = trip.Legs.Select(l => l.AircraftId).FirstOrDefault(a => a.HasValue) ?? trip.BookedAircraftId;
        if (onTrip is { } jetId) return fleet.GetValueOrDefault(jetId);

        // SingleAsync throws unless there is exactly one company row.
        var company = pass.Company ??= await db.Companies.AsNoTracking().SingleAsync(ct);
        // An empty fleet gives null.
        return company.ActiveAircraftId is { } active && fleet.GetValueOrDefault(active) is { } jet
            ? jet
            : fleet.Values.FirstOrDefault();
    }

    /// <summary>The distance between two airports, remembered for the rest of the pass.</summary>
    private async Task<double?> PassDistanceAsync(string fromIcao, string toIcao, ForecastPass pass, CancellationToken ct)
    {
        // The key is the ordered pair, so A to B and B to A are cached separately. Null distances
        // are cached too.
        if (pass.Distances.TryGetValue((fromIcao, toIcao), out var known)) return known;

        double? nm = null;
        if (_boardTime is { })
        {
            var airports = (await _boardTime.AirportsAsync(ct)).Item1;
            if (airports.TryGetValue(fromIcao, out var from) && airports.TryGetValue(toIcao, out var to))
                nm = GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
        }
        // This is used when _boardTime is absent or either airport is unknown.
        nm ??= await DistanceNmAsync(fromIcao, toIcao, ct);
        return pass.Distances[(fromIcao, toIcao)] = nm;
    }

    /// <summary>Who gets told about a happening, looking up the client's firm assistant first.</summary>
    private async Task<(string Who, bool ByAssistant)> TellAsync(
        SaveDbContext db, Client? client, string fallback, CancellationToken ct)
    {
        // The firm is queried only when the client has one. A missing firm row gives null.
        var firmAssistant = client?.FirmId is { } firmId
            ? await db.Firms.AsNoTracking().Where(f => f.Id == firmId).Select(f => f.AssistantName).FirstOrDefaultAsync(ct)
            : null;
        return Tell(client, fallback, firmAssistant);
    }

    /// <summary>The firm's assistant, else the household's, else the client in person.</summary>
    private (string Who, bool ByAssistant) Tell(Client? client, string fallback, string? firmAssistant)
    {
        if (client is null) return (fallback, false);
        // An empty firm assistant name falls through to the household.
        if (!string.IsNullOrEmpty(firmAssistant)) return (firmAssistant, true);
        // The household counts as on when _lifeRules is null.
        if ((_lifeRules?.HouseholdOn ?? true) && client.Household?.Assistant is { Length: > 0 } assistant)
            return (assistant, true);
        return (client.Name, false);
    }

    /// <summary>The rapport with the assistant being told, where rapport is switched on.</summary>
    private async Task<(string? Word, double Points)> RapportAsync(
        SaveDbContext db, Client? client, string tellName, bool assistant, Guid companyId, CancellationToken ct)
    {
        if (!assistant || client is null || _contacts is not { RapportOn: true } o) return (null, 0);

        // The firm is dropped when the person told is the household assistant, so that rapport is
        // read without a firm.
        Guid? firm = client.FirmId is { } firmId
                     && !((_lifeRules?.HouseholdOn ?? true) && client.Household?.Assistant == tellName)
            ? firmId
            : null;
        var reading = Rapport.Of(await RapportRecordAsync(db, client, firm, companyId, o.Rapport.Window, ct), o.Rapport);
        return (reading.Word, reading.Points);
    }
}
