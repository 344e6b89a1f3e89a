/*
 * Runs one rivalry round by reading the rivalry options, loading the eligible companies once, and
 * handing that list to each enabled poster in a fixed order while summing their post counts.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.News;

namespace BelveRo.Data;

public sealed partial class NewsRoom
{
    // -- Rivalry round --

    /// <summary>
    /// One rivalry pass: loads every live, non-sandbox company and runs the enabled rivalry
    /// posters (based, passed, took) over them. Returns the number of posts made; <c>0</c> when
    /// rivalry is disabled, no context factory is available, or there are no companies.
    /// </summary>
    private async Task<int> RunRivalryAsync(DateTime now, CancellationToken ct)
    {
        var opt = newswire.Options.Rivalry;
        if (!opt.Enabled || saves is null)
        {
            return 0;
        }

        // The context lives until the method returns, so PostRivalsBasedAsync and TookAsync can use it while
        // they are awaited.
        await using var db = await saves.CreateDbContextAsync(ct);

        // Only the query filter named Company is switched off, so the Where below does the sandbox
        // and deletion test itself.
        var companies = await db.Companies
            .IgnoreQueryFilters(["Company"])
            .AsNoTracking()
            .Where(c => !c.IsSandbox && c.DeletedUtc == null)
            .Select(c => new RivalCompany(c.Id, c.Name, c.HomeBaseIcao))
            .ToListAsync(ct);
        if (companies.Count == 0)
        {
            return 0;
        }

        var posted = 0;
        if (opt.Based.Enabled)
        {
            posted += await PostRivalsBasedAsync(now, companies, db, opt, ct);
        }

        // PassedAsync gets no context, and it also needs the rankings to be set.
        if (opt.Passed.Enabled && rankings != null)
        {
            posted += await PassedAsync(companies, now, opt, ct);
        }

        if (opt.Took.Enabled)
        {
            posted += await TookAsync(db, companies, now, opt, ct);
        }

        // For example, two based posts and one took post return 3.
        return posted;
    }
}
