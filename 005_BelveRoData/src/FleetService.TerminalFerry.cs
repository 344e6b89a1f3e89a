/*
 * Loads the aircraft's registration, location and delivery date, checks the starting airport, asks
 * for a ferry quote to toIcao and books it with quotedFee in place of the quoted fee.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class FleetService : IFleetService
{
    public async Task<IReadOnlyList<string>> FerryAtQuotedFeeAsync(
        Guid aircraftId, string fromIcao, string toIcao, decimal quotedFee,
        CancellationToken ct = default)
    {
        using var scope = await _game.EnterAsync(ct);
        await using var ctx = await _saveFactory.CreateDbContextAsync(ct);

        // Stays empty unless a check or the booking supplies a reason.
        IReadOnlyList<string> refusal = [];
        var row = await ctx.Aircraft.AsNoTracking()
            .Where(x => x.Id == aircraftId)
            .Select(x => new { x.Registration, x.LocationIcao, x.DeliveryDueUtc })
            .FirstOrDefaultAsync(ct);

        if (row is null) refusal = ["That aircraft isn't in the fleet."];
        else if (row.DeliveryDueUtc is null && row.LocationIcao != fromIcao)
            refusal = [$"{row.Registration} is at {row.LocationIcao}, not at {fromIcao} where the plan starts."];
        else
        {
            var (quote, error) = await QuoteFerryAsync(ctx, aircraftId, toIcao, ct);
            // When no quote comes back, its paired error becomes the only refusal; otherwise
            // whatever the booking returns is passed back.
            if (quote is null) refusal = [error!];
            else refusal = await BookFerryAsync(ctx, quote with { FeeUsd = quotedFee },
                                                [], playerRides: false, ct);
        }

        return refusal;
    }
}
