/*
 * Applies one firm's drawn monthly event. A health event records the new health and the month it
 * changed. It tells account holders only when the firm moves into or out of "Struggling", and it
 * can set its active clients to Lean or Flush. Every other kind hands off to its own step, but
 * only while the firm trades. Anything that breaks out of the switch ends in a single debug log
 * line. DealPeopleAsync lists a firm's active clients with their home airport and region.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class FirmLifeService
{
    /// <summary>
    /// Every firm turning one month's monthly event. A health change is written to the
    /// firm, told to its account holders when it moves into or out of "Struggling", and,
    /// when client states are enabled, sets the state of the firm's active clients. Every
    /// other event runs its own step, but only while the firm trades; an event that finds
    /// nothing to do is logged and left to its step.
    /// </summary>
    internal async Task OnFirmMonthAsync(RegionRun run, Firm f, FirmEvent e, DateTime month, string? sector, CancellationToken ct)
    {
        switch (e.Kind)
        {
            case FirmEventKind.Health:
            {
                string? health = e.Health;
                // A missing health, or one equal to the current value, changes nothing: the break
                // leads to the debug log and skips any news or client update.
                if (health == null || health == f.Health) break;
                string? was = f.Health;
                f.Health = health;
                f.HealthSinceUtc = month;
                // Both sides are compared as Struggling or not. Stable to Growing stays silent,
                // while Stable to Struggling or Struggling to Growing is announced.
                if ((was == "Struggling") != (health == "Struggling"))
                {
                    run.News.Tell(await FindFormerClientCompaniesAsync(f, run.Save, ct),
                        FirmLife.HealthLine(f.Name, health), HealthKind);
                }

                // Client states follow the firm's fortunes: lean while it struggles,
                // flush while it grows.
                if (health is "Struggling" or "Growing")
                {
                    // If kif or any link in the chain is null, or the options are disabled, client
                    // states are left alone.
                    ClientStatesOptions? states = _charters?.Clients.Styles.States;
                    if (states is not null && states.Enabled)
                    {
                        SaveDbContext save = run.Save;
                        // Active means not retired. Only ids are read, untracked, because the
                        // state writer takes ids.
                        List<Guid> clientIds = await run.Save.Clients.AsNoTracking()
                            .Where(c => c.FirmId == f.Id && c.RetiredUtc == null)
                            .Select(c => c.Id)
                            .ToListAsync(ct);
                        // Struggling maps to Lean with a cost-watching note; the only other case
                        // reaching here, Growing, maps to Flush.
                        await ClientStateWrites.BeginAsync(save, clientIds,
                            health == "Struggling" ? "Lean" : "Flush",
                            health == "Struggling" ? $"Watching costs as {f.Name} struggles" : $"A strong year at {f.Name}",
                            run.Now, states, ct);
                    }
                }
                // Returning skips the fall-through log, so only a real health change gets here.
                return;
            }
            case FirmEventKind.Fold:
                // A firm that does not trade breaks instead of returning, so its skipped event is
                // still logged.
                if (!f.Trades) break;
                await ClosedAsync(f, run, sector ?? "", ct);
                return;
            case FirmEventKind.Talks:
                // A firm that already has a deal buyer starts no new talks.
                if (!f.Trades || f.DealBuyerFirmId != null) break;
                await FirmEvents(run, e, f, ct);
                return;
            case FirmEventKind.Blocked:
                if (!f.Trades) break;
                await BlockedAsync(run, f, e, sector, ct);
                return;
            case FirmEventKind.Split:
                if (!f.Trades) break;
                await SplitAsync(run, f, e, sector ?? "", ct);
                return;
            case FirmEventKind.Division:
                if (!f.Trades) break;
                await DivisionAsync(run, f, e, month, sector ?? "", ct);
                return;
            case FirmEventKind.Refill:
                if (!f.Trades) break;
                await RefillAsync(run, f, e, month, sector ?? "", ct);
                return;
        }

        // A firm that drew nothing this month, or whose event found nothing to act on,
        // simply flies on.
        _logger.LogDebug("Firm {Firm}: {Kind} drawn for {Month:yyyy-MM}, left to its step",
            f.Name, e.Kind, month);
    }

    /// <summary>
    /// A firm's people: its active clients, each with their home airport and region.
    /// </summary>
    private static async Task<List<FirmLife.DealPerson>> DealPeopleAsync(
        SaveDbContext save, Guid firmId, CancellationToken ct)
    {
        // Only three columns are read in the query; the DealPerson records are built afterwards in
        // memory.
        var rows = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId == firmId && c.RetiredUtc == null)
            .Select(c => new { c.Id, c.HomeIcao, c.RegionId })
            .ToListAsync(ct);
        return rows.Select(c => new FirmLife.DealPerson(c.Id, c.HomeIcao, c.RegionId)).ToList();
    }
}
