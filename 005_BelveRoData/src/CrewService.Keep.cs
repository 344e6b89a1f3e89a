/*
 * Validates a request to keep a departing pilot, then pays for it: reads the single company and
 * the pilot from a fresh context, rejects bad cases with one message each, and prices a bonus from
 * annual salary. If cash covers it, a negative ledger entry and the cleared departure are saved in
 * one call. An empty list means success.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    public async Task<IReadOnlyList<string>> KeepAsync(
        Guid crewId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);

        await using var ctx = await _saves.CreateDbContextAsync(ct);
        // SingleAsync throws unless exactly one company row exists.
        var company = await ctx.Companies.SingleAsync(ct);

        // Matching on company too means another company's crew reads as not found.
        var pilot = await ctx.Crew.FirstOrDefaultAsync(
            c => c.Id == crewId && c.CompanyId == company.Id, ct);
        if (pilot is null || pilot.Status != CrewStatus.Hired)
            return ["That pilot isn't with the company."];
        if (pilot.LeavesUtc is not { } leaves)
            return [$"{pilot.Name} isn't leaving."];

        var when = Now;
        // With NoticeDays 30 and leaving on day 40, keeping is allowed from day 10 on.
        if (when < leaves.AddDays(-(_acquisitionOptions?.Crew.NoticeDays ?? 30)))
            return [$"{pilot.Name} hasn't given notice."];

        var bonus = Acquisitions.StayBonus(
            pilot.MonthlySalary * 12m, _acquisitionOptions ?? new AcquisitionOptions());
        var cash = await LedgerQueries.CashAsync(ctx, ct);
        if (bonus > cash)
            return [$"Keeping {pilot.Name} costs {Usd.Text(bonus)}; you have {Usd.Text(cash)}."];

        ctx.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = company.Id,
            OccurredUtc = when,
            Category = LedgerCategory.CrewPay,
            Amount = -bonus,
            Description = $"Stay bonus: {pilot.Name}",
        });
        // Clearing LeavesUtc cancels the departure.
        pilot.LeavesUtc = null;
        // The ledger charge and the cancelled departure are saved together.
        await ctx.SaveChangesAsync(ct);

        _log.LogInformation("Kept {Name} for a stay bonus of {Bonus}", pilot.Name, bonus);
        return [];
    }
}
