/*
 * Prices a charter crew for one trip, aircraft and pilot pair, and returns either a refusal reason
 * or a full quote. It reads the trip, the single company row and the aircraft with its type, all
 * in one context. Problems are gathered in a fixed order: the trip, then the aircraft, then the
 * queue, then the plan, then pilot clashes. For a queued trip, its queue reason and place feed the
 * plan that PrepareAsync builds. The player notes and the cost totals come from that plan, and the
 * net is set last on a copy of the finished quote.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Economy;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService
{
    /// <summary>
    /// What it takes to fly this trip on this aircraft, with these pilots: the
    /// legs, the problems that stop it, the notes for the player (stops, relief
    /// pilots, pay) and the costs; or why there is no quote. Asking saves
    /// nothing.
    /// </summary>
    public async Task<CrewQuote> QuoteAsync(Guid tripId, Guid aircraftId, Guid captainId, Guid? firstOfficerId = null, CancellationToken ct = default)
    {
        // Each call opens its own context from the factory and disposes it on return, and every
        // helper below is handed this same context.
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // A job can be gone by now; the quote stands on what's there.
        var trip = await db.Trips.AsNoTracking().Include(t => t.Legs).Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // A missing trip returns a quote that carries only this message, and no other check runs.
        if (trip is null) return Quote(tripId, new[] { "That job is no longer there." });
        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // The trip's own problems stop the quote before anything else.
        var askProblems = TripProblems(trip, company);
        // A null list from TripProblems passes here the same as an empty one.
        if (askProblems is { Count: > 0 }) return Quote(tripId, askProblems);

        var acft = await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        var t = acft?.Type;
        // A missing aircraft and an aircraft with no type both end here with the same message.
        if (t is null) return Quote(tripId, new[] { "That aircraft isn't in the fleet." });

        // Read once so the aircraft checks, Accept and the wage lookups all see the same instant.
        var now = Now;

        // A queued trip says why it waits.
        bool queued = trip.Status == TripStatus.Booked;
        // difficulty stays null for a trip that isn't queued, and also when CrewClashAsync returns
        // null. Every queue step below keys off difficulty, not off queued.
        var difficulty = queued
            ? await CrewClashAsync(db, trip, acft!.Id, captainId, firstOfficerId, ct) : null;

        var problems = (await BlockersAsync(db, acft!, trip, now, ct)).ToList();
        // Only the first item of the queue check's result is used.
        if (difficulty is not null) problems.AddRange((await ColumnProblemsAsync(db, trip, acft!, captainId, firstOfficerId, ct)).Item1);
        DateTime? proposedFrom = null;
        string? behindNote = null;
        IReadOnlySet<Guid>? spareRowIds = null;
        // Outside the queue all three values stay null. Either way they are passed on to
        // PrepareAsync.
        if (difficulty is not null) (proposedFrom, behindNote, spareRowIds) = await BeforeItAsync(db, trip, acft!, ct);
        if (behindNote is not null) problems.Add(behindNote);
        string? quietShiftNote = null;

        // An open or queued trip is taken on this aircraft for the quote: a
        // queued one moving to another aircraft is requoted first.
        if (trip.Status is TripStatus.Booked)
        {
            // Only a queued trip with no booked aircraft, or a different one, is requoted. A
            // queued trip already booked on this aircraft skips this step.
            if (queued && (trip.BookedAircraftId is null || trip.BookedAircraftId != acft!.Id))
            {
                await trips.RequoteForAircraftAsync(trip, acft!, db, ct, false);
            }
            // KeepPickAsync and Accept run before PrepareAsync, so whatever they set on the trip
            // is in place when the plan is built.
            quietShiftNote = await trips.KeepPickAsync(db, trip, t, ct);
            TripRules.Accept(trip, company.Id, acft!, t, now, economy);
        }

        var prep = await PrepareAsync(db, trip, acft!, captainId, firstOfficerId, false, ct, queued, proposedFrom, spareRowIds);
        problems.AddRange(prep.Problems);
        // With no span from the plan, no clash check runs. Queued trips are checked as a quiet
        // shift, the rest as a take.
        if (PlanSpan(prep) is { } span)
        {
            // The pilots' clashes over the plan's span, leaving out the relief
            // pilots' own.
            problems.AddRange((await Problem(acft!.Id, trip, span,
                difficulty is not null ? CrewTakeKind.QueuedTake : CrewTakeKind.Now, captainId, firstOfficerId,
                prep.ReliefPilots.Select(r => r.Id), PlanEnd(prep), db, ct)).Select(c => c.Text));
        }

        // Without a plan the leg list is empty, so fuel, fee, hourly cost and nights all come out
        // as zero below.
        var legs = prep.Plan?.Legs ?? (IReadOnlyList<CrewLegPlanned>)Array.Empty<CrewLegPlanned>();
        var when = new List<string>();
        if (quietShiftNote is not null) when.Add(quietShiftNote);
        if (difficulty is not null) when.Add($"Queued: {difficulty}. The crew takes it once free, up to {Ai.QueueLeadHours:0} h before. The plan below is its place in the queue.");
        // A leg id that isn't on the trip, or that has no stops, adds no note. One stop reads in
        // the singular, and more go through NewsText.List.
        foreach (var (legId, reps) in prep.Stops)
        {
            var leg = trip.Legs.FirstOrDefault(l => l.Id == legId);
            if (leg is not null && reps.Count > 0)
                when.Add(reps.Count == 1
                    ? $"A fuel stop at {reps[0]}, from {leg.FromIcao} to {leg.ToIcao}."
                    : $"Fuel stops at {NewsText.List(reps, 4)}, from {leg.FromIcao} to {leg.ToIcao}.");
        }
        if (prep.ReliefPilots.Count > 0)
        {
            when.Add($"Relief pilot{(prep.ReliefPilots.Count == 1 ? "" : "s")}: {NewsText.And(prep.ReliefPilots.Select(r => r.Name))}.");
        }
        // If the trip asks for rest stops and the plan has legs but found none, the note says the
        // crew covers it.
        var stops = RestStopsIn(trip, legs);
        if (stops.Count > 0)
            when.Add(stops.Count == 1 ? $"Rest stop at {stops[0]}." : $"Rest stops at {NewsText.List(stops, 4)}.");
        else if (trip.RestStops > 0 && legs.Count > 0)
            when.Add("No rest stop: the crew covers it.");
        when.AddRange(await trips.CrewBagsNotesAsync(db, trip, t,
            legs.Select(l => (l.Leg.FromIcao, l.Leg.ToIcao, l.Leg.DistanceNm, l.FuelGal, l.Leg.Occupied)), prep.Pilots.Count(), ct));

        var wageCaptain = WageOwed(prep.Captain, now);
        var wageFo = WageOwed(prep.FirstOfficer, now);
        // A ticket counts for the pilot it carries. Relief tickets are those that carry any relief
        // pilot.
        var captainTickets = prep.Tickets.Where(x => x.Pilot.Id == prep.Captain?.Id).Sum(x => x.Usd);
        var foTickets = prep.Tickets.Where(x => x.Pilot.Id == prep.FirstOfficer?.Id).Sum(x => x.Usd);
        var relievedWage = prep.ReliefPilots.Sum(r => WageOwed(r, now));
        var relievedTickets = prep.Tickets.Where(x => prep.ReliefPilots.Any(r => r.Id == x.Pilot.Id)).Sum(x => x.Usd);

        var pilots = prep.Pilots.ToList();
        var homes = await PointsAsync(pilots.Select(p => p.HomeIcao), ct);
        // Each pilot's nights run from their current field, through the trip's first departure and
        // the plan's last arrival, to home. For example, at 150 a night, two pilots with three
        // nights each cost 900.
        var nights = legs.Count == 0 ? 0
            : pilots.Sum(p => NightsBetween(p.LocationIcao, trip.Legs[0].FromIcao, legs[legs.Count - 1].Leg.ToIcao, p.HomeIcao, homes));
        var awayPay = Ai.NightAwayUsd * nights;

        // The fuel for each leg, at the departure field's price for this
        // aircraft; a leg without a price adds nothing.
        decimal fuelUsd = 0m;
        foreach (var l in legs)
        {
            // Without fleet prices every leg is skipped and fuel stays zero.
            if (fuel is null) continue;
            var legPrice = await fuel.CrewPriceAsync(acft!, l.Leg.FromIcao, ct);
            // The cost uses the leg's burn, not the fuel loaded. For example, 400 gallons burned
            // at 6.50 adds 2600.
            if (legPrice is { } p) fuelUsd += (decimal)l.BurnGal * p;
        }

        // The fee is per leg; the hourly non-fuel running cost is per block hour.
        var cost = economy.CostsFor(t.JetCardName);
        // For example, a 300 fee over three legs is 900, and 3.5 block hours at 820 an hour is
        // 2870. A type with no cost entry gives no hourly cost.
        decimal fee = economy.FeesFor(t.Class) * legs.Count;
        decimal hourlyOps = Math.Round((decimal)legs.Sum(l => l.Times.BlockHours) * (cost?.NonFuelVariableCostPerBlockHour ?? 0m),
            0, MidpointRounding.AwayFromZero);

        var price = trip.PricePlusBonus;
        if (prep.Captain is { Contract: CrewContract.Monthly })
            when.Add($"{prep.Captain.Name} is on a monthly salary: nothing more to pay for the trip.");
        foreach (var p in prep.Pilots.Where(p => p is { Contract: CrewContract.QuickHire, HourlyRate: 0 }))
            when.Add($"{p.Name} is a day pilot, paid at the hire: nothing more to pay for the trip.");
        // The night-away note appears only when the rate is above zero.
        if (Ai.NightAwayUsd > 0)
            when.Add($"After the trip, each night away from home economy {Usd.Text(Ai.NightAwayUsd)} a pilot, until they're home or flying again.");
        // The client's cabin requests are charged as ordered, when the cabin
        // service is on and the trip asks for any.
        if (cabinOptions is { Enabled: true } && CabinRequestsAsked(trip))
            when.Add("The crew books what the client asked for, at cost plus the markup, as on any leg.");

        // Problems are made distinct by text, since several checks can raise the same line. Fuel
        // rounds with Math.Round's default, to even at a midpoint, unlike the hourly cost, which
        // rounds away from zero.
        var quote = new CrewQuote(
            trip.Id,
            legs.Select(l => new CrewPlanLeg(l.Leg.Sequence, l.Leg.FromIcao, l.Leg.ToIcao, l.Leg.Occupied,
                l.Times.ReportUtc, l.Times.BlockOutUtc, l.Times.LandingUtc, l.Times.BlockInUtc, l.FuelGal, l.Leg.AlternateIcao, l.NewDuty)).ToArray(),
            problems.Distinct().ToArray(),
            price, wageCaptain + wageFo + relievedWage,
            captainTickets + foTickets + relievedTickets,
            awayPay, Math.Round(fuelUsd, 0),
            fee, hourlyOps,
            when);
        // The net is set on a copy made with the with expression. For example, a price of 20000
        // less 2600 fuel, a 900 fee, 2870 hourly cost and a 400 first-officer wage leaves 13230.
        // The captain's wage and tickets and the away pay are not taken from it.
        return quote with
        {
            NetIfYouFly = price - quote.Fuel - fee - hourlyOps - wageFo - foTickets - relievedWage - relievedTickets
        };

        // The nights a pilot spends away on the trip, from where they are, through its first
        // departure and last arrival: the nights between the plan's first report and last
        // block-in, counted at the longitude of their home.
        int NightsBetween(string at, string firstFrom, string lastTo, string home,
            IReadOnlyDictionary<string, AirportPoint> positions) =>
            CrewRules.NightsAway(legs.Min(l => l.Times.ReportUtc), legs.Max(l => l.Times.BlockInUtc),
                positions.TryGetValue(home, out var h) ? h.Longitude : 0d, Ai).Item1;

        // A pilot paid by the day costs their day rate for each day of the plan not paid yet; a
        // salaried pilot, or a day pilot paid at the hire, costs nothing more.
        decimal WageOwed(CrewMember? p, DateTime at) =>
            p is { Contract: CrewContract.PerFlight } && legs.Count > 0
                ? p.DayRate * CrewRules.DaysToPay(legs.Min(l => l.Times.BlockOutUtc), legs.Max(l => l.Times.BlockInUtc), p.LastPaidDayUtc)
                : 0m;
    }
}
