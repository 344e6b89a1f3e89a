/*
 * Settles a flown leg against the crew and fleet records and answers the planning questions asked
 * before one. FirstOfficerForAsync ranks the qualified first officers, and NoFirstOfficerAsync
 * runs the same search again without the riders list to explain a refusal. After a leg,
 * BesidePlayer books the pilot's duty period, PilotFlew moves and pays that pilot, and ApplyWear
 * and BurnFuel update the aircraft. Changes go into the caller's SaveDbContext, while airport
 * lookups each open and dispose their own world context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Pilot;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <inheritdoc />
public sealed partial class TripService : ITripService
{
    /// <summary>Sets the fuel on board to the block-in figure, clamped to the tanks plus their tolerance.</summary>
    private void BurnFuel(Aircraft jet, FlightLog log)
    {
        // The density for the type's fuel grade turns the log's block-in reading into gallons;
        // when that yields null, the fuel on board is left as it was.
        decimal density = FuelGrades.DensityLbPerGal(FuelGrades.For(jet.Type, _money.Fuel), _money.Fuel);
        if (ReplaySettle.BlockInGallons(log, (double)density) is { } gal)
        {
            // Negative readings floor at zero. The tank cap below is tested against the unfloored
            // figure, so with a 300 gal tank and a tolerance of, say, 6, a reading of 320 is
            // stored as 306.
            jet.FuelOnBoardGal = Math.Max(0, gal);
            if (FuelGrades.TankGallons(jet.Type, _money.Fuel) is { } tank
                && gal > tank + _money.Fuel.MatchToleranceGal(tank))
                jet.FuelOnBoardGal = Math.Round(tank + _money.Fuel.MatchToleranceGal(tank), 1);
        }
    }

    /// <summary>The best rated first officer for a plane: on the roster, rated on its type,
    /// available, not on another charter and not already riding on this trip (<paramref name="riding"/>).
    /// Pilots whose hire or transfer lands soon come last, then, with <paramref name="captainsLast"/>,
    /// captains; among equals the one already at <paramref name="atIcao"/> (the departure field),
    /// then one with no hire or transfer in flight, the earliest arrival and a retainer contract.</summary>
    internal async Task<CrewMember?> FirstOfficerForAsync(
        SaveDbContext db, AircraftType type, CancellationToken ct,
        string? atIcao = null, IReadOnlySet<Guid>? riding = null, bool captainsLast = false)
    {
        // Each filter and ordering below runs in memory over this one list of hired crew.
        AircraftRatingInfo? info = _pilots?.InfoFor(type.JetCardName);
        List<CrewMember> hired = await db.Crew.Where(c => c.Status == CrewStatus.Hired).ToListAsync(ct);
        // Already on another charter today (an overlapping duty period): no double bookings.
        HashSet<Guid> onCrewTrips = await OnCrewTripsAsync(db, ct);
        // Transfers and hires in flight: nearer one done means a smaller market ride.
        Dictionary<Guid, Trip> queued = await QueuedPilotsAsync(db, ct), near = NearQueued(queued, Now, _crewTime);
        // A null riding excludes nobody. The keys act in turn, each one breaking only ties left by
        // the one before. A pilot with no ArrivesUtc sorts as MinValue, so they rank ahead of
        // anyone with an arrival time.
        return hired
            .Where(c => CrewRules.Available(c, _crewTime, Now) && CrewRules.Rated(c.Ratings, info)
                        && !onCrewTrips.Contains(c.Id) && riding?.Contains(c.Id) != true)
            .OrderBy(c => near.ContainsKey(c.Id) ? 1 : 0)      // a hire or transfer in flight that lands soon: last
            .ThenBy(c => captainsLast && c.Role == CrewRole.Captain ? 1 : 0) // captains up last
            .ThenBy(c => c.LocationIcao == atIcao ? 0 : 1)     // already at the departure field: no deadhead at all
            .ThenBy(c => queued.ContainsKey(c.Id) ? 1 : 0)     // no hiring or transfer in flight first
            .ThenBy(c => c.ArrivesUtc ?? DateTime.MinValue)    // earliest arrival first
            .ThenBy(c => c.Contract == CrewContract.Monthly ? 0 : 1)
            .FirstOrDefault();
    }

    /// <summary>The refusal when no first officer qualifies: with riders aboard, names the one
    /// who would fly once taken off the riders; else asks for a hire.</summary>
    private async Task<string> NoFirstOfficerAsync(SaveDbContext db, AircraftType type, string registration,
        IReadOnlySet<Guid> riding, string atIcao, CancellationToken ct)
    {
        // Searching again without riders and with captains not pushed back finds the pilot who is
        // shut out only by riding. With no riders, that search could not differ from the failed
        // one, so it is skipped.
        CrewMember? blocked = riding.Count > 0
            ? await FirstOfficerForAsync(db, type, ct, atIcao) : null;
        return blocked != null
            ? $"{blocked.Name} rides along: take them off the riders to fly."
            : $"{registration} needs a rated first officer: hire or quick hire one.";
    }

    /// <summary>Books a completed leg's duty period for the pilot beside the player, from
    /// report time before block-out to release after block-in, with its over-limit minutes.</summary>
    private void BesidePlayer(SaveDbContext db, Trip trip, FlightLog log, CrewMember fo, int pilots = 2)
    {
        // This is cleared on every call, even when no duty period is booked below.
        fo.NightsAwayFromUtc = null;
        // A duty is booked only with _crewTime set, a completed outcome and both block times, so
        // diverted or cancelled legs leave no record here.
        if (_crewTime == null || log.Outcome != FlightOutcome.Valid
            || log.BlockOutUtc is not { } blockOut || log.BlockInUtc is not { } blockIn)
            return;
        // With a 60-minute report time and a 30-minute release, a block-out at 14:00 and a
        // block-in at 17:00 give a duty running from 13:00 to 17:30.
        CrewDutyPeriod duty = new()
        {
            CompanyId = trip.CompanyId!.Value,
            CrewMemberId = fo.Id,
            TripId = trip.Id,
            Kind = CrewDutyKind.CrewTrip,
            StartUtc = blockOut.AddMinutes(-_crewTime.ReportMinutesBeforeDeparture),
            EndUtc = blockIn.AddMinutes(_crewTime.Ai.Duty.ReleaseMinutes),
            FlightHours = Math.Round(FlightCosts.ActiveBlockHours(log), 2),
            Pilots = pilots,
        };
        // This is computed after the object is built because DutySpan needs the finished start and
        // end. The pilot count changes which limit applies.
        duty.OverLimitMinutes = Math.Round(CrewDutyRules.OverLimitMinutes(DutySpan.Of(duty), pilots, _crewTime.Ai.Duty));
        // Add only stages the row. It is written when the caller saves the context.
        db.CrewDuties.Add(duty);
    }

    /// <summary>A first officer after a flown leg: location and hours on a completed flight;
    /// a quick hire is paid per block hour and released once no longer available; a day-rate
    /// pilot is paid for the days not yet paid.</summary>
    private void PilotFlew(SaveDbContext db, Trip trip, FlightLog log, CrewMember fo)
    {
        // Location and total hours move only on a completed leg, but pay below is due on any
        // outcome that has both block times.
        bool completed = log.Outcome == FlightOutcome.Valid;
        if (completed && log.ArrivalIcao is { } arrival)
            fo.LocationIcao = arrival;
        if (completed && log.TakeoffUtc != null && log.LandingUtc is { } landed)
            fo.TotalHours = Math.Round(fo.TotalHours + FlightCosts.AirborneActiveHours(log, landed), 1);

        if (fo.Contract == CrewContract.QuickHire)
        {
            if (log.BlockOutUtc != null && log.BlockInUtc is { } blockInUtc)
            {
                // Hours are rounded to a tenth before pricing. For example, 1.26 block hours
                // becomes 1.3, and at a rate of 85 that is 110.5, which rounds away from zero to
                // 111.
                decimal hours = Math.Round((decimal)FlightCosts.ActiveBlockHours(log), 1);
                decimal pay = Math.Round(fo.HourlyRate * hours, 0, MidpointRounding.AwayFromZero);
                if (pay > 0)
                    db.LedgerEntries.Add(new LedgerEntry
                    {
                        CompanyId = trip.CompanyId!.Value,
                        OccurredUtc = blockInUtc,
                        Category = LedgerCategory.CrewPay,
                        Amount = -pay,
                        TripId = trip.Id,
                        AircraftId = log.AircraftId,
                        Description = $"Quick hire: {fo.Name}, {hours:0.0} block h × {Usd.Text(fo.HourlyRate)}",
                    });
            }
            // Availability is checked after pay, so the last leg is still paid. Releasing the
            // pilot also clears their queue entries, posts each resulting news line, and drops
            // them as this trip's copilot.
            if (!CrewRules.Available(fo, _crewTime, Now))
            {
                fo.Status = CrewStatus.Released;
                fo.ReleasedUtc = Now;
                foreach (string news in CrewQueues.ClearPilot(db, fo))
                    _news?.Add(trip.CompanyId!.Value, news, Now);
                if (trip.CopilotId == fo.Id)
                    trip.CopilotId = null;
            }
            // Quick hires return here, so they never fall through to day-rate pay.
            return;
        }

        if (fo.Contract != CrewContract.PerFlight
            || log.BlockOutUtc is not { } blockOut || log.BlockInUtc is not { } arrivedUtc)
            return;
        // The count runs from block-out to arrival, measured against the last paid day. A zero or
        // negative count adds no entry and leaves LastPaidDayUtc alone.
        int days = CrewRules.DaysToPay(blockOut, arrivedUtc, fo.LastPaidDayUtc);
        if (days <= 0)
            return;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = trip.CompanyId!.Value,
            OccurredUtc = arrivedUtc,
            Category = LedgerCategory.CrewPay,
            Amount = -fo.DayRate * days,
            TripId = trip.Id,
            AircraftId = log.AircraftId,
            Description = $"Day rate: {fo.Name}, {days} day{(days == 1 ? "" : "s")}",
        });
        // Only the date part is kept, and later calls count from it.
        fo.LastPaidDayUtc = arrivedUtc.Date;
    }

    /// <summary>Wear from a flown leg: use, a hard landing and overspeeds, scaled by the
    /// copilot's discipline, plus the crash loss. Legs already worn or without a takeoff pass
    /// through unchanged. Returns the points charged to the owner of a rented jet.</summary>
    private double ApplyWear(Aircraft jet, FlightLog log, CrewMember? copilot = null)
    {
        // A non-null ConditionWear marks a leg as already worn, so calling this again for the same
        // log charges nothing twice.
        if (_fleet is null || log.ConditionWear != null || log.TakeoffUtc == null)
            return 0;
        DateTime takeoffUtc = (DateTime)log.TakeoffUtc;
        double before = jet.ConditionPercent;
        // Without a landing time, block-in ends the airborne span. If the end is missing or not
        // after takeoff, use wear is computed on zero hours.
        DateTime? to = log.LandingUtc ?? log.BlockInUtc;
        var airborneHours = to is { } arrived && arrived > takeoffUtc
            ? FlightCosts.AirborneActiveHours(log, arrived) : 0;
        FlightWear wear = AircraftMarket.FlightWear(
            airborneHours, log.LandingUtc != null ? log.TouchdownVerticalSpeedFpm : null,
            log.OverspeedSeconds, log.FlapOverspeedSeconds, log.GearOverspeedSeconds, _fleet);
        // The copilot's discipline scales the flight's computed wear (heavier pilot: more,
        // lighter: less).
        double factor = copilot is not null && _crewTime is { } crewOptionsForWear
            ? CrewRules.WearFactor(copilot.Discipline, crewOptionsForWear) : 1;
        // Crash loss is added after the copilot factor, so discipline never scales it. For
        // example, wear of 2.0 at a factor of 0.8 plus a crash loss of 10 takes 11.6 points.
        double total = Math.Max(0, wear.Total * factor
            + (log.Crashed ? _fleet.CrashConditionLoss : 0));
        log.ConditionWear = Math.Round(total, 3);
        // Condition is kept within 0 to 100 and rounded to three places, matching the stored wear.
        jet.ConditionPercent = Math.Clamp(Math.Round(jet.ConditionPercent - total, 3), 0, 100);
        _log.LogInformation("Wear on {Registration}: {Total:0.###} points (use {Use:0.###}, heavy landing {Heavy:0.###}, overspeed {Over:0.###}, copilot ×{Factor:0.##}{Crash}); condition {Condition:0.#}%",
            jet.Registration, total, wear.Use, wear.HeavyLanding, wear.Overspeed, factor,
            log.Crashed ? $", crash {_fleet.CrashConditionLoss:0.#}" : "", jet.ConditionPercent);
        // A rented leg also charges the owner, with the same copilot factor as the renter,
        // capped at the condition the jet had before the leg.
        return jet.RentedFromAircraftId != null
            ? Math.Min(Math.Max(0, before), RentOutRules.ChargedPoints(wear, factor, log.Crashed, _fleet))
            : 0;
    }

    /// <summary>A leg's planned route length, nm, off the world database's catalog airports;
    /// null when either field is unknown.</summary>
    private async Task<double?> DistanceNmAsync(string fromIcao, string toIcao, CancellationToken ct)
    {
        // A short-lived world context serves only this lookup and is disposed on return.
        await using WorldDbContext world = await _world.CreateDbContextAsync(ct);
        List<Airport> pair = await world.Airports.AsNoTracking()
            .Where(a => a.Icao == fromIcao || a.Icao == toIcao).ToListAsync(ct);
        // Both ends come from one query. When the two codes are the same, the single row serves as
        // both ends, giving a distance of zero.
        Airport? from = pair.FirstOrDefault(a => a.Icao == fromIcao), to = pair.FirstOrDefault(a => a.Icao == toIcao);
        return from is null || to is null ? null
            : GeoMath.DistanceNm(from.Latitude, from.Longitude, to.Latitude, to.Longitude);
    }

    /// <summary>The dispatch briefing's airport names: the catalog's Name, the bare ICAO when
    /// the catalog has none.</summary>
    private async Task<string> AirportNameAsync(string icao, CancellationToken ct)
    {
        // Falls back to the ICAO both when no row matches and when the matched Name is null.
        await using WorldDbContext world = await _world.CreateDbContextAsync(ct);
        return await world.Airports.Where(a => a.Icao == icao).Select(a => a.Name)
            .FirstOrDefaultAsync(ct) ?? icao;
    }

    /// <summary>The crew section's first officer note: where the hired pilot flies in from,
    /// the distance and ticket, and when they land.</summary>
    internal static string FirstOfficerArrives(string name, string fromIcao, string atIcao,
        double nm, decimal ticket, DateTime landsUtc) =>
        string.Create(CultureInfo.InvariantCulture, $"{name} flies in from {fromIcao} ({nm:N0} nm, a {Usd.Text(ticket)} ticket), landing at {atIcao} {landsUtc:ddd dd MMM HH:mm}Z. Leave after that, with them aboard.");

    /// <summary>The reach guard: a leg's planned route past the selected plane's nonstop reach
    /// needs a fuel stop. Null when the leg is within reach or its distance is unknown.</summary>
    private async Task<string?> BeyondReachAsync(TripLeg leg, AircraftType type, CancellationToken ct)
        => await DistanceNmAsync(leg.FromIcao, leg.ToIcao, ct) is { } nm
           && FuelStops.NeedsStop(nm, type, _charter.FuelStops)
            ? $"{leg.FromIcao} → {leg.ToIcao}: {FuelStops.BeyondReach(nm, type, _charter.FuelStops)}. Choose a fuel stop on the Trip page."
            : null;
}
