/*
 * Hires a one-day relief captain for the trip leg in hand, and returns a success flag with a
 * message for the player. It refuses, with a reason, at the first check that fails. Otherwise it
 * picks the lowest open relief seat and rejects the hire if an uncommitted available pilot is
 * already at the departure field. It then checks cash and writes the new pilot into that seat's
 * row before one save.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    public async Task<(bool Ok, string Message)> QuickHireReliefAsync(CancellationToken ct = default)
    {
        await EnsureNamesAsync(ct);
        using var heldClock = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var (trip, leg) = await TripInHandAsync(db, ct);
        if (trip is null || leg is null)
            return (false, "No trip in hand to hire a relief pilot for.");
        if (LegProgress.HasLeft(leg))
            return (false, "The leg has left: its crew is aboard.");
        if (LegAfterTheDay(trip, leg, Now) is { } why)
            return (false, why);

        var aircraft = await AircraftOfAsync(db, trip, ct);
        var jet = aircraft?.Type;
        if (jet is null)
            return (false, "No aircraft to crew.");
        if (!CrewRules.NeedsFirstOfficer(jet))
            return (false, $"The {jet.DisplayName} is single-pilot: no relief pilot needed.");
        var info = _pilots.InfoFor(jet.JetCardName);
        var at = leg.FromIcao;
        // A result of zero means no relief is needed, a negative one means no relief crew can
        // cover the leg, and a positive one is the number of relief seats.
        var need = (await _trips!.ReliefNeededAsync(db, trip, leg, jet, ct)).Needed;
        if (need == 0)
            return (false, "This leg needs no relief pilot.");
        if (need < 0)
            return (false, "No relief crew covers this leg. Plan a fuel stop.");
        var seats = await TripService.ReliefOfAsync(db, trip.Id, ct);
        var now = Now;
        // Takes the lowest seat from 1 to need that has no relief row ending after now. For
        // example, with need 2, an active seat 1 and an expired seat 2, seat 2 is chosen. When
        // every seat is taken, FirstOrDefault yields 0 and control reaches the final message.
        if (Enumerable.Range(1, need)
                .FirstOrDefault(s => !seats.Any(t => t.Item1.Seat == s && t.Item2 is { } p && CrewRules.Available(p, _crewOptions, now))) is not 0 and var seat)
        {
            // Collects pilots who can't count as free: those on crew trips, seated relief pilots,
            // the trip's copilot, its riders and pilots queued near now.
            var not = (await TripService.OnCrewTripsAsync(db, ct))
                .Concat(seats.Where(s => s.Item2 is not null).Select(s => s.Item2!.Id))
                .ToHashSet();
            if (trip.CopilotId is { } copilot)
                not.Add(copilot);
            not.UnionWith(await TripService.RidersOfAsync(db, trip, ct));
            not.UnionWith(TripService.NearQueued(
                await TripService.QueuedPilotsAsync(db, ct), now, _crewOptions).Keys);
            var spare = await db.Crew.AsNoTracking()
                .Where(c => (int)c.Status == (int)CrewStatus.Hired
                    && c.Role == CrewRole.Captain && c.LocationIcao == at)
                .ToListAsync(ct);
            if (spare.FirstOrDefault(c => !not.Contains(c.Id) && CrewRules.Rated(c.Ratings, info)) is { } rested)
                return (false, $"{rested.Name}, a rated captain, is free at {at}: seat them.");
            var pay = DayPilotPay(jet, CrewRole.Captain);
            // Cash equal to the pay is enough.
            if (await LedgerQueries.CashAsync(db, ct) < pay)
                return (false, $"A day captain costs {Usd.Text(pay)}: more than the company's cash.");
            // An expired row for the chosen seat is reused, and otherwise a new row is added.
            // Either way it now points at the hired pilot.
            var hired = await ApplyQuickHireAsync(
                db, at, aircraft!, info, CrewRole.Captain, pay, trip.Id, ct);
            (seats.FirstOrDefault(s => s.Item1.Seat == seat).Item1
                ?? db.TripReliefPilots.Add(new TripReliefPilot
                {
                    CompanyId = aircraft!.CompanyId,
                    TripId = trip.Id,
                    CrewMemberId = hired.Id,
                    Seat = seat,
                }).Entity).CrewMemberId = hired.Id;
            await db.SaveChangesAsync(ct);
            _log.LogInformation(
                "Quick hire relief: {Name} for the {Type} at {Icao}, {Pay} for the day",
                hired.Name, jet.JetCardName, at, pay);
            var ends = CrewRules.QuickHireEndsUtc(hired, _crewOptions);
            return (true, string.Create(CultureInfo.InvariantCulture,
                $"{hired.Name}, your relief pilot, at {at} until " +
                $"{ends!.Value:ddd HH:mm}Z ({Usd.Text(pay)})."));
        }
        // Every seat up to need has an unexpired relief row.
        return (false, need == 1 ? "The relief pilot is aboard." : "Both relief pilots are aboard.");
    }
}
