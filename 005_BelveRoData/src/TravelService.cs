/*
 * Sells the pilot an airline ticket from their current airport to another. QuoteAsync reads the
 * pilot's location from the save database and both airports from the world database, then prices
 * the leg and times it by distance in nautical miles, also passing whether both airports share a
 * region. TravelAsync holds the game lock and reuses that quote. It refuses if the pilot is still
 * airborne, has an unassigned offered trip, or lacks cash. Otherwise it moves the pilot, stamps an
 * arrival time, and adds a ticket and a ledger debit in one save.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;


/// <summary>
/// Paying to go somewhere — and the gate on all of it. You can't be in two places: while a
/// trip in hand is waiting on you, or while you're still in the air, you stay where you are.
/// </summary>
public sealed class TravelService : ITravelService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;

    private readonly IDbContextFactory<WorldDbContext> _worldFactory;

    private readonly CharterOptions _charters;

    private readonly TimeProvider _time;

    private readonly ILogger<TravelService> _logger;

    /// <summary>
    /// Optional: without a board, the same-region flag passed to Travel.Hours is always false.
    /// </summary>
    private readonly CharterBoardService? _board;

    private readonly GameLock _game;

    /// <summary>Passenger name on the player's own tickets.</summary>
    public const string PlayerPassenger = "You";

    public TravelService(IDbContextFactory<SaveDbContext> saveFactory,
        IDbContextFactory<WorldDbContext> worldFactory, CharterOptions charters,
        TimeProvider time, ILogger<TravelService> logger, GameLock? game = null,
        CharterBoardService? board = null)
    {
        _saveFactory = saveFactory;
        _worldFactory = worldFactory;
        _charters = charters;
        _time = time;
        _logger = logger;
        _board = board;
        // A lock created here is private to this instance and is not shared with any other
        // service.
        _game = game ?? new GameLock();
    }

    public async Task<TravelQuote?> QuoteAsync(string toIcao, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        Company co = await db.Companies.AsNoTracking().SingleAsync(ct);
        // A pilot with no location gets no quote, which TravelAsync reports as an unknown airport.
        if (co.PilotLocationIcao is not { } from)
        {
            return null;
        }

        await using WorldDbContext world = await _worldFactory.CreateDbContextAsync(ct);
        // Only the destination is normalised; the origin is matched exactly as stored on the
        // company.
        string to = toIcao.Trim().ToUpperInvariant();
        Airport? fromAp = await world.Airports.AsNoTracking().FirstOrDefaultAsync(x => x.Icao == from, ct);
        Airport? toAp = await world.Airports.AsNoTracking().FirstOrDefaultAsync(x => x.Icao == to, ct);
        if (fromAp is null || toAp is null)
        {
            return null;
        }

        double nm = GeoMath.DistanceNm(fromAp.Latitude, fromAp.Longitude, toAp.Latitude, toAp.Longitude);
        // Both region lookups must be non-null and equal; a null origin region stops before the
        // destination is looked up.
        bool close = _board is not null
            && await _board.RegionIdAsync(from, ct) is { } here
            && here == await _board.RegionIdAsync(to, ct);
        // The rounded distance is only for display; price and hours use the unrounded figure.
        return new TravelQuote(from, to, Math.Round(nm), Travel.TicketUsd(nm, _charters.Freelance),
            Travel.Hours(nm, _charters.Freelance, close));
    }

    /// <returns>Where the pilot is and when they land — the landing time is null when they're
    /// already on the ground.</returns>
    public async Task<PilotWhereabouts> WhereaboutsAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        Company co = await db.Companies.AsNoTracking().SingleAsync(ct);
        // A past arrival counts as on the ground: if the stored arrival is 14:00 and it is now
        // 14:05, the landing time is null.
        DateTime? arrives = co.PilotArrivesUtc is { } utc && utc > _time.GetUtcNow().UtcDateTime ? utc : null;
        return new PilotWhereabouts(co.PilotLocationIcao, arrives);
    }

    /// <returns>null on success; otherwise why not (unknown ICAO, not there / not grounded yet,
    /// too broke)</returns>
    public async Task<string?> TravelAsync(string toIcao, CancellationToken ct = default)
    {
        // The gate is held across the quote, checks and save, so the cash and in-flight checks
        // still hold when the changes are written.
        using var gate = await _game.EnterAsync(ct);
        TravelQuote? quote = await QuoteAsync(toIcao, ct);
        if (quote is null)
        {
            // Also returned when the pilot has no location or the origin airport is missing from
            // the world database.
            return $"{toIcao.ToUpperInvariant()} isn't in the airport database.";
        }

        if (quote.FromIcao == quote.ToIcao)
        {
            return "You're already there.";
        }

        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        DateTime now = _time.GetUtcNow().UtcDateTime;
        // Tracked, unlike the read in QuoteAsync, so the location and arrival changes below are
        // saved.
        Company co = await db.Companies.SingleAsync(ct);
        if (co.PilotArrivesUtc is { } landing && landing > now)
        {
            return $"You're already on your way to {co.PilotLocationIcao}, landing {landing:HH:mm}Z.";
        }

        // One thing at a time: a trip in hand waiting on you belongs to wherever you are.
        // Finish it, send it back, or cancel it first.
        if (await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct))
        {
            return "Finish your trip in hand before travelling. Or send it back to bookings, or cancel it (Trip page).";
        }

        // Cash equal to the fare is enough: with 300 in cash and a 300 ticket, the purchase goes
        // ahead.
        decimal cash = await LedgerQueries.CashAsync(db, ct);
        if (cash < quote.CostUsd)
        {
            return $"The ticket costs {Usd.Text(quote.CostUsd)}; you have {Usd.Text(cash)}.";
        }

        // The location switches to the destination at once; the future arrival time is what marks
        // the pilot as in the air.
        co.PilotLocationIcao = quote.ToIcao;
        co.PilotArrivesUtc = now.AddHours(quote.Hours);
        // A ticket is written even for a free fare, but a ledger entry is added only for a
        // positive cost.
        db.TravelTickets.Add(BelveRo.Core.Domain.TravelTickets.New(co.Id, null, PlayerPassenger,
            TicketKind.Airline, quote.FromIcao, quote.ToIcao, now, co.PilotArrivesUtc.Value, quote.CostUsd, ""));
        if (quote.CostUsd > 0)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = co.Id,
                OccurredUtc = now,
                Category = LedgerCategory.Travel,
                Amount = -quote.CostUsd,
                Description = $"Airline ticket {quote.FromIcao}→{quote.ToIcao} ({quote.DistanceNm:N0} nm)",
            });
        }

        // One save commits the move, the ticket and the debit together.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Pilot travelling {From}->{To}, {Nm:N0} nm, {Cost:N0} USD, lands in {Hours} h",
            quote.FromIcao, quote.ToIcao, quote.DistanceNm, quote.CostUsd, quote.Hours);
        return null;
    }
}
