/*
 * Handles a trip's airport lookups, fuel stops and pre-departure customer stories. Airport lookups
 * take a fresh context from _world and count only runways whose surface is in _charter.HardSurfaceCodes,
 * or every runway when that set is empty. Trip changes go through a context from _saves. The public
 * methods hold the handle from _game.EnterAsync until they return, so each check-and-write runs
 * inside it. A story is drawn by PostBeforeDepartureAsync and PostAsync, which only add the row
 * for the caller to save; DecideHappeningAsync later resolves it and saves everything once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>One customer trip being flown.</summary>
public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Returns null for an unknown ICAO code, and unlike Destination it keeps the airport's region.
    /// Example: runways of 6000 ft asphalt and 9000 ft grass with hard = {asphalt} give 6000.
    /// </summary>
    private async Task<DestinationAirport?> StopAirportAsync(string icao, CancellationToken ct)
    {
        await using var world = await _world.CreateDbContextAsync(ct).ConfigureAwait(false);
        var airport = await world.Airports.AsNoTracking().Include(a => a.Runways).FirstOrDefaultAsync(a => a.Icao == icao, ct).ConfigureAwait(false);
        if (airport is null) return null;
        var hard = _charter.HardSurfaceCodes;
        // DefaultIfEmpty makes Max yield 0 instead of throwing when no runway qualifies.
        double runwayFt = airport.Runways.Where(r => hard.Count == 0 || hard.Contains(r.Surface)).Select(r => r.LengthFt).DefaultIfEmpty().Max();
        return new DestinationAirport(airport.Icao, airport.Name, airport.Latitude, airport.Longitude, runwayFt, airport.Region, 1d, new HashSet<TripType>(), new HashSet<int>(), false, false);
    }

    /// <summary>
    /// Only a three-character query is tried, upper-cased so "abc" matches "ABC"; the result is
    /// every ICAO code sharing that IATA code, or an empty set.
    /// </summary>
    private async Task<IReadOnlySet<string>> IataMatchesAsync(string q, CancellationToken ct)
    {
        if (q.Length != 3) return new HashSet<string>();
        await using var world = await _world.CreateDbContextAsync(ct).ConfigureAwait(false);
        var upper = q.ToUpperInvariant();
        var icaos = await world.Airports.AsNoTracking().Where(a => a.Iata == upper).Select(a => a.Icao).ToListAsync(ct).ConfigureAwait(false);
        return icaos.ToHashSet();
    }

    /// <summary>Take a fuel stop at the named airport on the nominated leg.</summary>
    /// <param name="legId">The leg.</param>
    /// <param name="stopIcao">The fuelling stop.</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>Any problems (empty on success).</returns>
    public async Task<IReadOnlyList<string>> AddFuelStopAsync(Guid legId, string stopIcao, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        // Normalised so " egll " compares equal to an offered "EGLL".
        stopIcao = stopIcao.Trim().ToUpperInvariant();
        FuelStopChoice? choice = await FuelStopChoiceAsync(ct).ConfigureAwait(false);
        // Only the leg currently offered by FuelStopChoiceAsync can be split; any other legId gets
        // a message, not an exception.
        if (choice is null || choice.Leg.Id != legId)
            return new[] { "That leg doesn't need a fuel stop now." };
        if (choice.Offers.All(o => o.Icao != stopIcao))
            return new[] { stopIcao + " isn't one of the fuel stops on this leg's way." };

        // The trip is reloaded in its own context; Single throws if the leg is no longer on it.
        await using var db = await _saves.CreateDbContextAsync(ct).ConfigureAwait(false);
        var trip = await ActiveQuery(db).FirstAsync(ct).ConfigureAwait(false);
        var split = trip.Legs.Single(l => l.Id == legId);
        // Leg ids are taken before the split so InsertNewLegs can tell which legs AddFuelStop
        // created.
        var before = trip.Legs.Select(l => l.Id).ToHashSet();
        // Captured before the split so the log names the leg as booked, whatever AddFuelStop does
        // to it.
        var from = split.FromIcao;
        var to = split.ToIcao;
        TripRules.AddFuelStop(trip, split, stopIcao);
        // Numbers are reassigned after the split because the leg list has changed.
        AssignFlightNumbers(trip);
        InsertNewLegs(db, trip, before);

        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Fuel stop at {Stop} on {From}->{To}", stopIcao, from, to);
        return Array.Empty<string>();
    }

    /// <summary>
    /// When _boardTime is set, its airport map supplies the list; otherwise every airport is loaded with
    /// its runways and measured as in StopAirportAsync, with the region left empty.
    /// </summary>
    private async Task<IReadOnlyCollection<DestinationAirport>> StopAirportsAsync(CancellationToken ct)
    {
        if (_boardTime is not null)
            return (await _boardTime.AirportsAsync(ct).ConfigureAwait(false)).Item1.Values.ToList();
        await using var world = await _world.CreateDbContextAsync(ct).ConfigureAwait(false);
        var hard = _charter.HardSurfaceCodes;
        var airports = await world.Airports.AsNoTracking().Include(a => a.Runways).ToListAsync(ct).ConfigureAwait(false);
        return airports.Select(a => Destination(a, a.Runways.Where(r => hard.Count == 0 || hard.Contains(r.Surface)).Select(r => r.LengthFt).DefaultIfEmpty().Max())).ToList();
    }

    /// <summary>
    /// Runways are not loaded here, so the runway length is always 0.
    /// </summary>
    private async Task<DestinationAirport?> AirportAsync(string icao, CancellationToken ct)
    {
        await using var world = await _world.CreateDbContextAsync(ct).ConfigureAwait(false);
        var a = await world.Airports.AsNoTracking().FirstOrDefaultAsync(a => a.Icao == icao, ct).ConfigureAwait(false);
        return a is null ? null : Destination(a, 0d);
    }

    /// <summary>
    /// Region is left empty, the factor is 1, both sets are empty and both flags false.
    /// </summary>
    private static DestinationAirport Destination(Airport a, double runwayFt) =>
        new(a.Icao, a.Name, a.Latitude, a.Longitude, runwayFt, "", 1d, new HashSet<TripType>(), new HashSet<int>(), false, false);

    /// <returns>The story line, or null when there is nothing to say.</returns>
    private async Task<string?> PostBeforeDepartureAsync(SaveDbContext db, Trip trip, TripLeg leg, Aircraft? jet, CancellationToken ct)
    {
        HappeningOptions opts = _happenings;
        // A story needs enabled options and an occupied leg that has not blocked out yet.
        if (opts is null || !opts.Enabled || !leg.IsOccupied || leg.BlockOutUtc is not null) return null;
        var existing = await db.TripHappenings.Where(h => h.TripId == trip.Id).ToListAsync(ct).ConfigureAwait(false);
        // HappeningRules.Takes gates the whole trip, and a leg that already has a story never gets
        // a second.
        if (!HappeningRules.Takes(trip, existing, opts) || existing.Any(h => h.LegId == leg.Id)) return null;
        // The roll is keyed by the leg id and the "before" label against the configured percent.
        if (!HappeningRules.Rolls(leg.Id, "before", opts.PreDepartureChancePercent)) return null;
        // A leg ready more than 30 minutes from now is skipped: at 10:00 a ready time of 10:45
        // stops here, while 10:20 or no ready time goes on.
        if (TripRules.ReadyFromUtc(trip, leg) is { } blockIn && blockIn > Now.AddMinutes(30)) return null;
        var posted = await PostAsync(db, trip, leg, jet, opts, ct).ConfigureAwait(false);
        // The row is added but unsaved; the line reads like "Title: answer ... by 14:05Z."
        return posted is null ? null : HappeningRules.Card(posted, trip, leg, opts).Title
            + ": answer on the Trip page or the tablet by " + posted.AnswerByUtc.ToString("HH:mm", Inv) + "Z.";
    }

    /// <summary>Draw a trip's one story and give it a response window. The kinds that move the route also carry the change they would make. Row only; the caller saves.</summary>
    private async Task<TripHappening?> PostAsync(SaveDbContext db, Trip trip, TripLeg leg, Aircraft? jet, HappeningOptions o, CancellationToken ct)
    {
        // Seats stay null without an aircraft or aircraft type.
        var seats = jet?.Type is null ? null : CabinRules.Seats(jet, _cabinRules);
        var catering = await db.LegServices.AnyAsync(s => s.LegId == leg.Id && s.Kind == LegServiceKind.Catering, ct).ConfigureAwait(false);
        var offers = await RerouteOffersAsync(db, trip, leg, jet, o, ct).ConfigureAwait(false);
        // The client's punctuality counts only when _habitRules is enabled and the trip has a client,
        // taken from the loaded Client or else read once; otherwise null is passed.
        var lateFactor = ClientHabits.LateFactor((_habitRules is { Enabled: true } && trip.ClientId is { } id ? trip.Client ?? await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct).ConfigureAwait(false) : null)?.Profile.Punctuality, _habitRules);
        // A confirmation contact answered with "party" removes JourneyPostponed from the
        // candidates below.
        bool partySaid = await db.ClientContacts.AnyAsync(c => c.TripId == trip.Id && c.Kind == "confirm" && c.ReplyKind == "party" && c.Reply != null, ct).ConfigureAwait(false);
        // Pick chooses among fitting kinds using a seed from the leg id and "kind".
        HappeningKind? kind = HappeningRules.Pick(HappeningRules.FitsBeforeDeparture(trip, leg, seats, catering, o, offers.Keys.ToList(), lateFactor,
            await StyleAsync(db, trip.ClientId, "Planning", "Changes", ct).ConfigureAwait(false)).Where(f => !partySaid || f.kind != HappeningKind.ClientLate).ToList(), HappeningRules.Seeded(leg.Id, "kind"));
        if (kind is null) return null;
        // Kinds without a reroute offer get the dictionary default as their change.
        TripHappening row = HappeningRules.Post(trip, leg, kind.Value, Now, o, HappeningRules.Seeded(leg.Id, "minutes"), offers.GetValueOrDefault(kind.Value));
        db.TripHappenings.Add(row);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Trip {Route}: {Kind} posted for leg {Seq}, answer by {By:HH:mm}Z", Itinerary.Route(trip), kind.Value, leg.Sequence, row.AnswerByUtc);
        return row;
    }

    /// <summary>Give the customer's answer to a story; past its deadline the default stands instead.</summary>
    /// <param name="happeningId">The story.</param>
    /// <param name="choice">How they replied.</param>
    /// <param name="ct">Cancel.</param>
    /// <returns>How the trip turned out, the settlement if any, and whether the answer came in time.</returns>
    public async Task<HappeningResult> DecideHappeningAsync(Guid happeningId, HappeningChoice choice, CancellationToken ct = default)
    {
        // Closed stories, missing trips and foreign stories are all handled before any change is
        // made.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct).ConfigureAwait(false);
        var trip = await ActiveQuery(db)
            .FirstOrDefaultAsync(ct).ConfigureAwait(false) ?? throw new InvalidOperationException("No active trip.");
        var h = await db.TripHappenings.SingleOrDefaultAsync(x => x.Id == happeningId && x.TripId == trip.Id, ct).ConfigureAwait(false)
            ?? throw new InvalidOperationException("That message isn't about the trip in hand.");
        // An already closed story returns its stored outcome and reports not in time, changing
        // nothing.
        if (!h.IsOpen) return new HappeningResult(h.Outcome ?? "Already answered.", null, false);
        TripLeg leg = trip.Legs.First(l => l.Id == h.LegId);
        HappeningOptions o = _happenings ?? new HappeningOptions();
        // One minute of grace: with a deadline of 12:00, an answer at 12:00:59 counts and 12:01:30
        // is late.
        bool late = Now > h.AnswerByUtc.AddMinutes(1);
        // Only a timely Accept on a kind that RerouteRules.Rewrites reshapes the route.
        bool reroute = !late && choice == HappeningChoice.Accept && RerouteRules.Rewrites(h.Kind);

        // Any reroute problem refuses the answer before anything is saved, and the suggested
        // alternative depends on whether the kind is SicknessCall.
        if (reroute
            && await DivertOfferBlockersAsync(db, trip, leg, h, o, ct).ConfigureAwait(false) is { Count: > 0 } problems)
            return new HappeningResult("You can't take it: " + string.Join(" ", problems)
                + " " + (h.Kind == HappeningKind.ClientLate ? "Postpone instead, or let the time run out." : "Keep to the booking instead, or let the time run out."), null, false);

        // Taken before resolving so RerouteAsync can spot legs it adds.
        var before = trip.Legs.Select(l => l.Id).ToHashSet();
        var bookedTo = leg.ToIcao;
        var wasDispatched = leg.Status == LegStatus.Dispatched;
        TripSettlement? settlement = null;
        string? rewritten = null;
        if (late)
        {
            // Past the deadline the default applies and no settlement is returned.
            bookedTo = await ResolveDefaultAsync(db, trip, leg, h, o, ct).ConfigureAwait(false);
            rewritten = bookedTo;
        }
        else
        {
            // The customer's answer is applied first, then any reroute.
            settlement = await ResolveAsync(db, trip, leg, h, choice, HappeningResolver.Player, o, ct).ConfigureAwait(false);
            rewritten = reroute
                ? await RerouteAsync(db, trip, leg, h, before, bookedTo, wasDispatched, o, ct).ConfigureAwait(false) : null;
        }
        // One save commits the resolution, reroute and bookings together.
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
        Microsoft.Extensions.Logging.LoggerExtensions.LogInformation(_log, "Trip {Route}: {Kind} answered {Choice}: {Outcome}", Itinerary.Route(trip), h.Kind, h.Choice, h.Outcome);
        // The third value is true only when the answer came in time.
        return new HappeningResult(late ? "Too late to change it. " + h.Outcome : h.Outcome + (rewritten is null ? "" : " " + rewritten), settlement, !late);
    }

    private async Task<TripSettlement?> ResolveAsync(SaveDbContext db, Trip trip, TripLeg leg, TripHappening h,
        HappeningChoice choice, HappeningResolver by, HappeningOptions o, CancellationToken ct)
    {
        TripSettlement? settlement = HappeningRules.Apply(trip, leg, h, choice, by, Now, o);
        // Keeping the booking after missing catering removes the leg's catering services.
        if (h is not null && h.Kind == HappeningKind.CateringLate && h.Choice == HappeningChoice.KeepPlan)
        {
            db.LegServices.RemoveRange(await db.LegServices.Where(s => s.LegId == leg.Id && s.Kind == LegServiceKind.Catering).ToListAsync(ct).ConfigureAwait(false));
        }
        // Booking runs only when Apply produced a settlement, with a zero contract standing.
        if (settlement is not null) await SettleAsync(db, trip, settlement, null, false, new ContractStanding(0d, 0d), ct).ConfigureAwait(false);
        return settlement;
    }
}
