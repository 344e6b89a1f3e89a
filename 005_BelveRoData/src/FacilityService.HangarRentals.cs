/*
 * Handles hangar rentals for a fleet aircraft: a monthly spot, paid from cash with its first month
 * taken at once, or one hangar night at the FBO where the aircraft is parked. Each public
 * operation enters the scope from _game.EnterAsync, opens its own context from _saveFactory, and checks the
 * request in turn, returning a message at the first problem. Only when every check passes does it
 * add the rental, ledger and payment rows and commit them with one SaveChangesAsync, so a refused
 * request writes nothing. The static helpers NightBlocker, PaidMonthLine and Sheltered only look
 * at what they are given and can be called without a context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    /// <summary>
    /// Rent a monthly hangar, paid from cash. The first month is taken at once, or
    /// nothing is rented. For a named FBO the rent is that FBO's own hangar price,
    /// paid to its owner on the spot. Without one the rent comes from
    /// <c>RentAsync</c>, and a place that isn't in the airport list is refused.
    /// </summary>
    /// <returns>Why nothing was rented; empty when the first month is paid.</returns>
    public async Task<IReadOnlyList<string>> RentHangarAtAsync(
        Guid aircraftId, string icao, string? fboId, CancellationToken ct = default)
    {
        // Declared outside the using block so it can hold the monthly found by PaidMonthAsync.
        HangarRental? paid;

        // Every read and write below shares this scope and this one context, and nothing is saved
        // until SaveChangesAsync at the end, so each early return leaves the database as it was.
        using (await _game.EnterAsync(ct))
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            var a = await db.Aircraft.Include(x => x.Type)
                .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
            if (a is null)
            {
                return ["That aircraft isn't in the fleet."];
            }
            // Null becomes empty and is refused below; " egll " becomes "EGLL", the form that is
            // stored in AirportIcao and compared in the queries.
            icao = (icao ?? "").Trim().ToUpperInvariant();
            if (icao.Length < 3)
            {
                return ["Name an airport."];
            }

            // A spot already bought covers this aircraft anyway: another month of it
            // here, or the monthly being run out at another airport. Nothing is
            // charged twice, and a new spot waits till the bought one is given up.
            paid = await PaidMonthAsync(db, a.Id, ct);
            if (paid is not null)
            {
                return [PaidMonthLine(a.Registration, paid, icao, fboId, _options.HangarNights.Enabled)];
            }

            var airport = await _fuel.QuoteAsync(icao, ct);
            // An empty airport name is how QuoteAsync reports a code it doesn't know.
            if (airport.AirportName.Length == 0)
            {
                return [icao + " isn't in the airport list."];
            }

            decimal rent;
            if (fboId is not null)
            {
                if (!(await _fuel.QuoteAsync(icao, ct)).Prices.Any(p => p.Fbo.Id == fboId))
                {
                    return ["That FBO isn't at " + icao + "."];
                }
                (rent, _, _, _) = await FboDeals.HangarRatesAsync(
                    db, _fuel, _economy, _options, a, icao, fboId, Now, ct);
                // A zero rate at an FBO the player owns gets its own message; a zero rate anywhere
                // else falls through to the no-price refusal below.
                if (rent <= 0 && (await _fuel.QuoteAsync(icao, ct)).IsOwned(fboId))
                {
                    return ["Your own FBO shelters your fleet for free."];
                }
            }
            else
            {
                rent = await HangarRentAsync(a, icao, ct);
            }
            if (rent <= 0)
            {
                return ["There's no hangar price for this type."];
            }
            // Cash is checked before anything is changed. For example, rent of 4,000 with 3,500 in
            // cash is refused, and the message names the 4,000 that is due.
            var cash = await LedgerQueries.CashAsync(db, ct);
            if (cash < rent)
            {
                return ["The first month's rent is " + Usd.Text(rent) + "."];
            }

            foreach (var old in await db.HangarRentals
                .Where(h => h.AircraftId == a.Id && h.EndedUtc == null && h.Kind == HangarKind.Monthly)
                .ToListAsync(ct))
            {
                old.EndedUtc = Now;
            }
            // Only overnight bookings at this airport are closed, because the new month takes over
            // from them here; a night booked at another airport stays open.
            var visits = await db.HangarRentals
                .Where(h => h.AircraftId == a.Id && h.EndedUtc == null
                         && h.Kind == HangarKind.Nightly && h.AirportIcao == icao)
                .ToListAsync(ct);
            foreach (var night in visits)
            {
                // The stay ends here: the nights the aircraft stayed are billed, then
                // the booking closes. The month takes over from it.
                await FboDeals.BillNightsAsync(db, _fuel, night, Now, a.Registration, ct);
                // The end time is set after billing, so BillNightsAsync still sees the booking as
                // open when it counts its nights.
                night.EndedUtc = Now;
            }
            if (fboId is not null)
            {
                // Only a named FBO has an owner to pay; rent from RentAsync goes nowhere but the
                // ledger entry below.
                await FboDeals.PayOwnerAsync(db, fboId, a.CompanyId, icao, rent,
                    "a monthly hangar for " + a.Registration, Now, ct);
            }
            // NextPayUtc falls one calendar month ahead. AddMonths clamps to the end of a shorter
            // month, so a start on Jan 31 gives a date at the end of February.
            db.HangarRentals.Add(new HangarRental
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                AirportIcao = icao,
                FboId = fboId,
                MonthlyRent = rent,
                StartedUtc = Now,
                NextPayUtc = Now.AddMonths(1),
            });
            // The negative amount records the first month as cash going out; the payment to the
            // FBO owner above is a separate entry.
            Book(db, a.CompanyId, LedgerCategory.HangarRent, -rent,
                $"Hangar for {a.Registration} at {icao}, first month", Now, a.Id);
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Hangar rented for {Registration} at {Icao} {Fbo}: {Rent:N0} USD/month",
                a.Registration, icao, fboId ?? "", rent);
            return [];
        }
    }

    /// <summary>
    /// The monthly a living or ending booking bought, preferring a living one; else the
    /// ended one that is paid furthest ahead, or <c>null</c> when none still covers now.
    /// </summary>
    private async Task<HangarRental?> PaidMonthAsync(SaveDbContext db, Guid aircraftId,
        CancellationToken ct)
    {
        // Now is read once, so the query compares every row against the same moment.
        var now = Now;
        // A monthly still counts after it is given up while its NextPayUtc is in the future. An
        // ended one paid to next week is returned, and one paid only to yesterday is not.
        var months = await db.HangarRentals.AsNoTracking()
            .Where(h => h.AircraftId == aircraftId
                     && h.Kind == HangarKind.Monthly
                     && (h.EndedUtc == null || h.NextPayUtc > now))
            .ToListAsync(ct);
        return months.FirstOrDefault(h => h.EndedUtc is null)
            ?? months.MaxBy(h => h.NextPayUtc);
    }

    /// <summary>
    /// What a renter is told when a month is already paid: where it is, how long it
    /// runs, and what to do instead of buying a second.
    /// </summary>
    internal static string PaidMonthLine(string registration, HangarRental paid,
        string icao, string? fboId, bool nights)
    {
        // The invariant culture keeps the text the same on every machine, for example "Mar 4,
        // 09:30 UTC".
        var to = paid.NextPayUtc.ToString("MMM d, HH:mm 'UTC'", System.Globalization.CultureInfo.InvariantCulture);
        // A given-up month is checked first, because a new one can't be bought until it runs out,
        // whatever airport is asked for.
        if (paid.EndedUtc is not null)
        {
            // The paid month was given up: the next one can be rented once it runs out.
            return $"{registration}'s last monthly hangar, at {paid.AirportIcao}, is paid to {to}: rent the next one from then. "
                + (nights ? "Until then, book a hangar night where it parks." : "Until then it parks outside.");
        }
        // A null FBO matches only another null FBO, so a spot rented without an FBO and a request
        // naming one count as different places.
        if (paid.AirportIcao == icao && paid.FboId == fboId)
        {
            return registration + " has its monthly hangar here already, paid to " + to
                + ": it renews by itself each month.";
        }
        return $"{registration} has its monthly hangar at {paid.AirportIcao}, paid to {to}: "
            + "a month is bought once. To move it, give that spot up before it renews "
            + $"and rent the new one from {to}. Until then it's sheltered only at {paid.AirportIcao}"
            + (nights ? ": book a hangar night wherever else it parks." : ".");
    }

    /// <summary>
    /// Books a hangar night at the FBO the aircraft is parked at, at that FBO's
    /// nightly rate.
    /// </summary>
    public async Task<IReadOnlyList<string>> BookHangarNightAsync(
        Guid aircraftId, CancellationToken ct = default)
    {
        // This is checked before entering the scope, so no context is opened when nights are off.
        if (!_options.HangarNights.Enabled)
        {
            return ["Hangar nights are off."];
        }

        string? blocker;
        (decimal month, decimal night, string name, string? owned) rate;

        using (await _game.EnterAsync(ct))
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            var a = await db.Aircraft.Include(x => x.Type)
                .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
            if (a is null)
            {
                return ["That aircraft isn't in the fleet."];
            }
            // Open rentals of every kind are loaded, because NightBlocker needs both the overnight
            // and the monthly ones.
            var open = await db.HangarRentals
                .Where(h => h.AircraftId == a.Id && h.EndedUtc == null).ToListAsync(ct);
            blocker = NightBlocker(a, open);
            if (blocker is not null)
            {
                return [blocker];
            }

            rate = await FboDeals.HangarRatesAsync(
                db, _fuel, _economy, _options, a, a.LocationIcao, a.ParkedFboId, Now, ct);
            var (_, night, _, owned) = rate;
            // An FBO the player owns is free, so no booking is made even when a rate comes back.
            if (owned == "OwnFbo")
            {
                return ["Your own FBO shelters it for free."];
            }
            // A rate of zero or less is refused only when owned is null; any other owned value
            // goes on to book at that rate.
            if (night <= 0 && owned is null)
            {
                return ["There's no hangar price for this type."];
            }

            // BookNight only adds the row to the context, so the next line is what stores it.
            FboDeals.BookNight(db, a, a.ParkedFboId, night, Now);
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("Hangar night booked for {Registration} at {Icao}, {Fbo}: {Rate:N0} USD a night",
                a.Registration, a.LocationIcao, rate.name, night);
            return [];
        }
    }

    /// <summary>
    /// Why a night can't be booked, or <c>null</c> when it can. The aircraft must be on
    /// the ground, not rented out and parked at an FBO where it is; a night already
    /// booked, or a monthly spot at that airport, stops another.
    /// </summary>
    internal static string? NightBlocker(Aircraft a, IEnumerable<HangarRental> open)
    {
        // The checks run in order and the first one that applies wins, so an aircraft that is both
        // flying and rented out gets the flying message. A ParkedAtIcao that differs from
        // LocationIcao means the parking record belongs to an earlier airport, which counts as not
        // parked.
        return a.InFlightSinceUtc is not null
            ? "It's flying: book the hangar where it parks."
            : (a.RentedOutTo is not null
                ? "It's rented out to " + a.RentedOutTo + ": the renter has it."
                : (a.ParkedFboId is null || a.ParkedAtIcao != a.LocationIcao
                    ? "It isn't parked at an FBO yet: book once it has landed."
                    : (open.Any(h => h.Kind == HangarKind.Nightly)
                        ? "Its hangar night is booked already."
                        : (!open.Any(h => h.Kind == HangarKind.Monthly && h.AirportIcao == a.LocationIcao)
                            ? null
                            : "It has a monthly spot at " + a.LocationIcao + "."))));
    }

    /// <summary>
    /// Sets how the aircraft is sheltered overnight; an aircraft not in the fleet is
    /// left alone.
    /// </summary>
    public async Task SetHangarOvernightAsync(Guid aircraftId, HangarOvernight setting,
        CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            // Type isn't loaded here because only the overnight setting is changed.
            var a = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
            if (a is not null)
            {
                a.HangarOvernight = setting;
            }
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// True when the aircraft is at an airport where an FBO is owned, or where it has
    /// an open hangar booking.
    /// </summary>
    public static bool Sheltered(Aircraft a, IEnumerable<HangarRental> rentals,
        IEnumerable<string> ownFboAirports)
    {
        // Any open rental counts, monthly or overnight, but only at the airport where the aircraft
        // is now. An ended monthly that is still paid ahead doesn't count as shelter here.
        return ownFboAirports.Contains(a.LocationIcao)
            || rentals.Any(h => h.AircraftId == a.Id && h.EndedUtc == null &&
                                h.AirportIcao == a.LocationIcao);
    }
}
