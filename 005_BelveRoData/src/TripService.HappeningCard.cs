/*
 * Settles or presents the oldest unanswered happening on the active trip, and gathers a client's
 * wishes. HappeningAsync holds the game guard throughout and opens its own context. It
 * either resolves an overdue happening by default and saves, or returns a card with optional
 * aircraft, seat, airport and fare-credit details.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using System.Text.Json;
using BelveRo.Core.Clients;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task<HappeningCard?> HappeningAsync(CancellationToken ct = default)
    {
        // Released in the finally block, so every return path, including the early nulls, lets go
        // of the guard.
        IDisposable guard = await _game.EnterAsync(ct);
        try
        {
            await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
            var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
            if (trip is null)
            {
                return null;
            }
            // Ordering by PostedUtc picks the oldest happening still lacking a Choice.
            TripHappening? h = await db.TripHappenings
                .Where(x => x.TripId == trip.Id && x.Choice == null)
                .OrderBy(x => x.PostedUtc)
                .FirstOrDefaultAsync(ct);
            if (h is null)
            {
                return null;
            }
            TripLeg? leg = trip.Legs.FirstOrDefault(l => l.Id == h.LegId);
            if (leg is null)
            {
                return null;
            }
            HappeningOptions opts = _happenings ?? new HappeningOptions();
            // A deadline equal to Now already counts as expired. The default is saved and null
            // returned, so the caller sees the same result as when nothing is pending.
            if (h.AnswerByUtc <= Now)
            {
                await ResolveDefaultAsync(db, trip, leg, h, opts, ct);
                await db.SaveChangesAsync(ct);
                return null;
            }
            // The aircraft is fetched only for ExtraPassenger, and seats are counted only when it has a
            // Type.
            Aircraft? jet = h.Kind == HappeningKind.ExtraPassenger
                ? await AircraftForAsync(db, trip, ct)
                : null;
            // A credit is quoted only for WeatherClear when the weather-car service exists and
            // OfferIcao is set.
            decimal? fareCredit = h.Kind == HappeningKind.WeatherChoice && _cabins is not null && h.OfferIcao is { } cleared
                ? await _cabins.WeatherCarQuoteAsync(db, trip, cleared, ct)
                : null;
            return HappeningRules.Card(h, trip, leg, opts,
                jet?.Registration,
                jet?.Type is null ? null : CabinRules.Seats(jet, _cabinRules),
                h.OfferIcao is { } oid ? await AirportNameAsync(oid, ct) : null,
                fareCredit);
        }
        finally
        {
            guard.Dispose();
        }
    }
    internal static async Task<IReadOnlyList<string>> ClientWishesAsync(SaveDbContext db, Guid companyId, Guid clientId, CancellationToken ct)
    {
        var rows = await db.ClientContacts.AsNoTracking()
            .Where(c => c.ClientId == clientId && c.CompanyId == companyId &&
                        c.Reply != null &&
                        ((c.Kind == "confirm" && c.ReplyKind == "wish") ||
                         c.Kind == "prefers"))
            .Select(c => new { c.Kind, c.DataJson })
            .ToListAsync(ct);
        // "prefers" rows give AssistantActions' Request, and others give a TripSheet's Wish.
        // OfType drops nulls, so contacts without a wish vanish.
        return rows.Select(c => c.Kind == "prefers"
                ? AssistantActions.Read(c.DataJson)?.Request
                : c.DataJson is null ? null
                    : JsonSerializer.Deserialize<TripSheet>(c.DataJson, SheetJson)?.Wish)
            .OfType<string>().ToList();
    }
}
