/*
 * Audits one month of an FBO contract. It loads the contract's stop records in the window from
 * `from` to `to`, stores the kept, counted and saved totals on the contract, and asks whether the
 * month was breached. Only a breach books a negative ledger entry and a news line, both dated
 * `bookAt`.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    /// <summary>One month's audit of an FBO contract against its recorded stops: the kept
    /// and counted stops and the month's savings are stored on the contract. A breached
    /// month charges those savings back into the company's books and files a note if the
    /// news log is present. Returns whether the month was breached.</summary>
    private async Task<bool> ChargeBackAsync(
        SaveDbContext db, FboContract c, DateTime from, DateTime to, DateTime bookAt,
        CancellationToken ct)
    {
        // The window is half-open, so a use stamped exactly at `to` falls to the next month's
        // audit.
        var uses = await db.FboUses.Where(u => u.ContractId == c.Id
                                               && u.AtUtc >= from && u.AtUtc < to)
            .ToListAsync(ct);
        var kept = uses.Count(u => u.Kept == true);
        var counted = uses.Count(u => u.Kept != null);
        var saved = uses.Sum(u => u.Saved);
        var breached = FboContracts.Breached(kept, counted, Contracts);
        // The totals are stored before the early return, so a month that is not breached still
        // replaces the previous month's figures.
        c.LastMonthKept = kept;
        c.LastMonthCounted = counted;
        c.LastMonthSaved = saved;
        c.LastMonthBreached = breached;
        if (!breached) return false;

        // A breached month charges back the savings the contract brought this month.
        if (saved > 0m)
            FacilityService.Book(db, c.CompanyId, LedgerCategory.FboContract, -saved,
                string.Create(CultureInfo.InvariantCulture,
                    $"{c.ChainName} contract, {from:MMMM}: {kept} of {counted} stops kept, " +
                    $"under {Contracts.MinCompliancePercent:0}%: its savings charged back"),
                bookAt);

        // With no news log the charge-back is still booked, and only the note is skipped.
        if (_companyNews is not null)
        {
            // `InvariantCulture` fixes the month name and number format whatever the thread
            // culture is.
            var line = string.Create(CultureInfo.InvariantCulture,
                $"{c.ChainName}: you kept {kept} of {counted} stops in {from:MMMM}, so " +
                $"the month's {Usd.Text(saved)} in savings is charged back.");
            _companyNews.Add(c.CompanyId, line, bookAt);
        }
        return true;
    }
}
