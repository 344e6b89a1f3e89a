/*
 * Records a fuel order for the active parked aircraft and can waive the handling fee on that
 * aircraft's latest fuel visit at an FBO. FuelAsync holds the game gate for the whole call. Inside
 * it, it checks the gallons, opens a save context, checks tank size and a hard cap, and makes sure
 * the aircraft is on the ground. It then confirms the FBO is quoted at the aircraft's airport and
 * stores the order on the aircraft before saving. ApplyHandlingWaiverAsync only changes tracked
 * entities and adds a ledger entry on the context it is given, so its caller must save that
 * context.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class FuelService : IFuelService
{
    /// <summary>
    /// Waive the handling fee of the jet's latest fuel visit at this FBO when the bought
    /// gallons earn it, and book the waived amount in the ledger.
    /// </summary>
    private async Task ApplyHandlingWaiverAsync(
        SaveDbContext db,
        Aircraft jet,
        FuelQuote quote,
        FboPrice price,
        double gallons,
        DateTime atUtc,
        Guid? tripId,
        CancellationToken ct)
    {
        var type = jet.Type;
        // Nothing changes when ramp fees are off or not configured, when the jet's type is
        // unknown, or when the jet is not parked at this quote's airport and FBO. A null
        // facilities also means no waiver.
        if (_facilities?.RampFees is not { Enabled: true } options ||
            type is null ||
            jet.ParkedFboId != price.Fbo.Id ||
            jet.ParkedAtIcao != quote.AirportIcao)
        {
            return;
        }
        // Only the newest fuel visit by AtUtc for this jet, kind, airport and FBO is considered,
        // so earlier visits are never waived here.
        var use = await db.FboUses
            .Where(u =>
                u.AircraftId == jet.Id &&
                u.Kind == FboUseKind.Fuel &&
                u.AirportIcao == quote.AirportIcao &&
                u.FboId == price.Fbo.Id)
            .OrderByDescending(u => u.AtUtc)
            .FirstOrDefaultAsync(ct);
        // An already waived visit is skipped so a repeat call books no second ledger line; a visit
        // with nothing due is skipped too.
        if (use is null || use.HandlingWaived || use.HandlingDue <= 0 ||
            !RampFees.Waived(type.Class, gallons, false, options))
        {
            return;
        }
        use.HandlingWaived = true;
        // The ledger amount is the full HandlingDue, so 250 due books 250. Invariant culture keeps
        // the gallons text, such as 1,500, the same on every machine's locale.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = jet.CompanyId,
            OccurredUtc = atUtc,
            Category = LedgerCategory.Fees,
            Amount = use.HandlingDue,
            Description = string.Create(CultureInfo.InvariantCulture,
                $"Handling waived at {quote.AirportIcao}, {price.Fbo.Name}: {gallons:N0} gal bought"),
            TripId = tripId,
            AircraftId = jet.Id,
        });
    }

    /// <summary>
    /// Holds the ONE game lock for the ENTIRE order: a per-call EnterAsync() would let the
    /// world tick between its awaits. The lock is entered before the save context opens.
    /// </summary>
    public async Task SetOrderAsync(string? fboId, double gallons, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        // This rejects NaN, infinities, zero, negatives and anything under one gallon. The gate is
        // already held here, and disposing it through using releases it on the throw.
        if (!double.IsFinite(gallons) || gallons < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(gallons), "Order at least one gallon.");
        }

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var aircraft = await FleetQueries.ActiveAircraftAsync(db, ct, true)
                       ?? throw new InvalidOperationException("No aircraft to fuel.");
        // When the tank size comes back null, only the 100,000 gallon ceiling below applies.
        var tank = FuelGrades.TankGallons(aircraft.Type!, Fuel);
        if (tank is { } capacity && gallons > capacity)
        {
            throw new ArgumentOutOfRangeException(
                nameof(gallons),
                string.Create(CultureInfo.InvariantCulture,
                    $"The {aircraft.Type?.DisplayName} tanks hold {capacity:N0} gal."));
        }
        // This runs after the tank check, so a type with a known tank gets the capacity message
        // first.
        if (gallons > 100_000)
        {
            throw new ArgumentOutOfRangeException(nameof(gallons), "That's more fuel than any aircraft holds.");
        }
        if (aircraft.InFlightSinceUtc is not null)
        {
            throw new InvalidOperationException($"{aircraft.Registration} is flying: order its fuel once it's parked.");
        }
        // The fboId must match a quoted FBO at the aircraft's current airport, using ordinal
        // string equality.
        var quote = await QuoteAsync(aircraft.LocationIcao, ct);
        if (quote.Prices.All(p => p.Fbo.Id != fboId))
        {
            throw new InvalidOperationException($"No FBO {fboId} at {aircraft.LocationIcao}.");
        }
        // The order is stored on the aircraft rather than charged, and it replaces any earlier
        // order. The airport is kept with it.
        aircraft.FuelOrderFboId = fboId;
        aircraft.FuelOrderAirportIcao = aircraft.LocationIcao;
        // Gallons are rounded to a tenth with Math.Round's default to-even rule, so 12.25 is
        // stored as 12.2. The log line below still reports the unrounded value.
        aircraft.FuelOrderGal = Math.Round(gallons, 1);
        // Saving happens while the gate is still held, so no other command sees a half-written
        // order.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "Fuel order: {Gallons:N1} gal {Grade} from {FboId} at {Icao}",
            gallons,
            FuelGrades.Name(FuelGrades.For(aircraft.Type!, Fuel)),
            fboId,
            aircraft.LocationIcao);
    }
}
