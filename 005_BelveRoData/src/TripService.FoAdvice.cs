/*
 * Builds the dispatcher's first-officer line for a trip. It picks a rated first officer through
 * FirstOfficerForAsync and treats them as free at the later of now and their pending arrival. It
 * then either reports them at the field or prices and times an airline repositioning against
 * leavesBy. It returns the text, the crew id to send, and a late flag.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// A first officer's base and hire, what repositioning them costs, and whether the ship gets
    /// away on time.
    /// </summary>
    public async Task<(string Text, Guid? HireId, bool Late)> FoAdvice(
        SaveDbContext db, AircraftType type, string atIcao, DateTime now,
        DateTime leavesBy, CancellationToken ct)
    {
        CultureInfo inv = CultureInfo.InvariantCulture;
        string When(DateTime t) => string.Create(inv, $"{t:d-MMM} {t:HH:mm}Z");

        CrewMember? fo = await FirstOfficerForAsync(db, type, ct, atIcao);
        if (fo is null)
        {
            return ($"First officer: none free who's rated on the {type.DisplayName}. Hire one, or quick hire a day pilot once it's started.", null, false);
        }
        // A pending arrival still ahead sets the free time; otherwise the officer counts as free
        // now.
        DateTime free = fo.ArrivesUtc is { } f && f > now ? f : now;
        if (fo.LocationIcao == atIcao)
        {
            // The officer is late only when still inbound and landing after leavesBy. No id is
            // returned here because nobody needs sending.
            return (fo.ArrivesUtc is { } at && at > now
                ? $"First officer {fo.Name} lands at {atIcao} {When(free)}{(free > leavesBy ? $", after it must leave ({When(leavesBy)})." : ", in time.")}"
                : $"First officer {fo.Name} is at {atIcao}, with the aircraft.", null, free > now && free > leavesBy);
        }
        // An unknown distance falls back to 0, so travel hours and ticket are computed for zero
        // length.
        double km = Math.Round(await DistanceNmAsync(fo.LocationIcao, atIcao, ct) ?? 0);
        DateTime landsAt = free.AddHours(Travel.Hours(km, _charter.Freelance));
        bool late = landsAt > leavesBy;
        string advice = string.Create(inv, $"First officer {fo.Name} is at {fo.LocationIcao}: {Usd.Text(Travel.TicketUsd(km, _charter.Freelance))} by airline to {atIcao}, ")
            + (late
                ? $"landing {When(landsAt)} if sent now, after it must leave ({When(leavesBy)})."
                : $"in time if sent by {When(leavesBy - (landsAt - free))}.");
        // The id is withheld while the officer is still travelling, so only someone already on the
        // ground is offered.
        return (advice, fo.ArrivesUtc is { } busyUntil && busyUntil > now ? null : fo.Id, late);
    }
}
