/*
 * Hires a temporary pilot, either for the trip in hand or for a chosen aircraft, which may be tied
 * to a handed-over job. Each refusal returns (false, reason) before SaveChangesAsync runs. The
 * steps are: check the context, resolve the aircraft and its type, reject the hire if a pilot is
 * already aboard or free, and check cash. Only then does it book the pilot, save, log the hire and
 * report when the contract ends.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using AircraftDomain = BelveRo.Core.Domain.Aircraft;
using Random = System.Random;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    /// <summary>
    /// Ok is true only when a pilot was hired. Message is always a message for the player.
    /// </summary>
    public async Task<(bool Ok, string Message)> QuickHireAsync(Guid? aircraftId = null, bool asCaptain = false, Guid? tripId = null, CancellationToken ct = default)
    {
        await EnsureNamesAsync(ct);
        // The scope from _game.EnterAsync is held until the method returns, so every check and the
        // save below run inside it.
        using var _ = await _game.EnterAsync(ct);
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        bool onAircraft = aircraftId != null;
        if (asCaptain && !onAircraft)
            return (false, "A day captain is hired for a crew's aircraft: choose it in the hand-over card first.");
        Trip? trip = null;
        TripLeg? leg = null;
        // With no aircraft given, the hire is for the trip in hand. Any non-null text from
        // LegAfterTheDay becomes the refusal.
        if (!onAircraft)
        {
            (trip, leg) = await TripInHandAsync(db, ct);
            if (trip == null || leg == null)
                return (false, "No trip in hand to hire a day pilot for.");
            if (LegProgress.HasLeft(leg))
                return (false, "The leg has left: its crew is aboard.");
            string? wasteland = LegAfterTheDay(trip, leg, Now);
            if (wasteland != null)
                return (false, wasteland);
        }
        else if (tripId is { } handed)
        {
            // The handed job is read without tracking. DayPilotRefusalAsync decides the refusal,
            // and its non-null text is returned as is. With an aircraft but no tripId, no job
            // checks run.
            var job = await db.Trips
                .Include(t => t.Legs)
                .AsNoTracking()
                .FirstOrDefaultAsync(t => t.Id == handed, ct);
            if (job is null)
                return (false, "That job is no longer there.");
            // SingleAsync expects exactly one company row.
            var company = await db.Companies.AsNoTracking().SingleAsync(ct);
            string? beat = await DayPilotRefusalAsync(db, job, company.Id, aircraftId.Value, Now, ct);
            if (beat != null)
                return (false, beat);
        }
        // In the no-aircraft branch, trip is non-null here because that branch returned when it
        // was missing.
        var acft = aircraftId != null
            ? await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId.Value, ct)
            : await AircraftOfAsync(db, trip!, ct);
        AircraftType? at = acft?.Type;
        if (at is null) return (false, "No aircraft to crew.");
        // A captain seat is always allowed; a first officer only when CrewRules says the type
        // needs one.
        if (!asCaptain && !CrewRules.NeedsFirstOfficer(at))
            return (false, $"The {at.DisplayName} is single-pilot: no first officer needed.");
        var info = _pilots.InfoFor(at.JetCardName);
        // 'here': the base the leg leaves from, else where the jet is.
        string here = leg?.FromIcao ?? acft!.LocationIcao;
        // Only the trip in hand reaches these checks, so aircraft hires skip them.
        if (trip != null)
        {
            var seated = await SeatedAsync(db, trip, here, info, ct);
            if (seated != null)
                return (false, $"{seated.Name} is aboard already.");
            var free = await DayPilotForRatingAsync(here, info, trip, db, ct);
            if (free != null)
                return (false, $"{free.Name}, a rated pilot, is free at {here}: seat them.");
        }
        var seat = asCaptain ? CrewRole.Captain : CrewRole.FirstOfficer;
        decimal pay = DayPilotPay(at, seat);
        decimal cash = await LedgerQueries.CashAsync(db, ct);
        // Cash equal to the pay is enough.
        if (cash < pay)
            return (false, $"A day pilot costs {Usd.Text(pay)}: more than the company's cash.");
        // The booking links the trip in hand, else the handed tripId, else no trip.
        var day = await ApplyQuickHireAsync(db, here, acft!, info, seat, pay, trip?.Id ?? tripId, ct);
        // This is saved together with the new pilot by the next line.
        if (!asCaptain && trip != null) trip.CopilotId = day.Id;
        await db.SaveChangesAsync(ct);
        _log.LogInformation(
            "Quick hire: {Name} for the {Type} at {Icao}, {Pay} for the day",
            day.Name, at.JetCardName, here, pay);
        // The ! asserts that a pilot just hired always has a contract end.
        var until = CrewRules.QuickHireEndsUtc(day, _crewOptions)!.Value;
        // A hire for the trip in hand is always a first officer.
        var seatWord = !onAircraft ? "your first officer" : asCaptain ? "day captain" : "day first officer";
        return (true,
            string.Create(CultureInfo.InvariantCulture,
                $"{day.Name}, {seatWord}, at {here} until {until:ddd HH:mm}Z ({Usd.Text(pay)})."));
    }
}
