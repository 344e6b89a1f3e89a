/*
 * Settles one FBO contract month by month, catching up every elapsed month before monthStart. Each
 * month is charged, and repeated breach months end the contract with a lockout. Otherwise the
 * level is reset from 90-day fuel volume and the renewal date is rolled forward. Settlement stops
 * at the first lapse.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    private async Task SettleMonthsAsync(SaveDbContext db, FboContract c,
        DateTime monthStart, CancellationToken ct)
    {
        // Catches up at most 24 months per call, and only while the contract is Open and its
        // cursor is before monthStart; e.g. a cursor in March with monthStart in June settles
        // March, April and May.
        for (var monthsDone = 0; monthsDone < 24 && c.Status == FboContractStatus.Active
                                 && c.MonthFromUtc is { } cursor && cursor < monthStart; monthsDone++)
        {
            // Normalizes the cursor to the first instant of its month in UTC, so mTo is exactly
            // one month later.
            var mFrom = new DateTime(cursor.Year, cursor.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var mTo = mFrom.AddMonths(1);
            if (!Contracts.Enabled)
            {
                c.Status = FboContractStatus.Ended; c.EndedUtc = mTo; c.EndReason = "FBO contracts were switched off";
                break;
            }
            var kept = await ChargeBackAsync(db, c, cursor, mTo, mTo, ct);
            // A true result from ChargeBackAsync extends the breach run and false resets it to
            // zero; the cursor advances either way.
            c.BreachMonths = kept ? c.BreachMonths + 1 : 0; c.MonthFromUtc = mTo;
            // Math.Max keeps the threshold at least 1, so a setting of 0 ends the contract on its
            // first breach month.
            if (c.BreachMonths >= Math.Max(1, Contracts.BreachMonthsToEnd))
            {
                c.Status = FboContractStatus.Ended; c.EndedUtc = mTo;
                c.EndReason = $"{c.BreachMonths} months under {Contracts.MinCompliancePercent:0}% of stops kept";
                c.LockoutUntilUtc = mTo.AddDays(Contracts.LockoutDays);
                _companyNews?.Add(c.CompanyId, $"{c.ChainName} ends your contract: {c.EndReason}.", mTo);
                break;
            }
            // Sums this company's fuel-stop gallons at this chain over the 90 days ending at the
            // month's end.
            var gallons = await db.FboUses.Where(u => u.CompanyId == c.CompanyId && u.ChainKey == c.ChainKey
                    && u.Kind == FboUseKind.Fuel && u.AtUtc >= mTo.AddDays(-90) && u.AtUtc < mTo)
                .SumAsync(u => u.Gallons, ct);
            var lv = FboContracts.Level(gallons, Contracts);
            // A null level leaves the current level unchanged and posts no news.
            if (lv is not null && lv.Name != c.Level)
            {
                _companyNews?.Add(c.CompanyId, string.Create(CultureInfo.InvariantCulture,
                    $"{c.ChainName}: your contract is {lv.Name} from {mFrom:MMMM}, on {gallons:N0} gal in 90 days."), mTo);
                c.Level = lv.Name;
            }
            while (c.RenewsUtc is { } ru && ru <= mTo) c.RenewsUtc = ru.AddMonths(Math.Max(1, Contracts.TermMonths));
        }
    }
}
