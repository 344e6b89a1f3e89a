/*
 * Books one game day for every open charter operator that is not yet booked through today, then
 * hands the day on to trading, closing and starting, drift and basing. Each due operator is loaded
 * with its fleet, and airframes with no build year get a seeded year and hours. Fixed costs are
 * charged, the rolling window figures are faded, and utilisation, health and base fuel demand are
 * rated. The later stages are chained through the OperatorTrades value, so they run only when
 * trading is on. News lines gathered during the run are posted, and a single save stores the day.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

public sealed partial class OperatorBooksService
{
    /// <summary>Credits an operator with a job it flew: the job, its hours and what it paid.</summary>
    internal static void Flew(Operator op, decimal revenue, double hours)
    {
        op.WindowJobs++;
        op.WindowBlockHours += hours;
        op.WindowRevenue += revenue;
        op.Cash += revenue;
    }

    /// <summary>Book the operators a day further, trade, close and start, drift, base and post the news.</summary>
    public async Task<OperatorDay> RunAsync(CancellationToken ct = default)
    {
        if (!options.Enabled) return new OperatorDay(0, 0, 0, null);
        // These buffers are emptied here so that nothing left over from an earlier run is posted
        // again.
        _lines.Clear();
        _moves.Clear();

        var now = time.GetUtcNow().UtcDateTime;
        var today = now.Date;

        await using var db = await saves.CreateDbContextAsync(ct);

        // This existence check lets a day with nothing due return before any fleets are loaded;
        // a world with no operators goes on, to found them.
        if (await db.Operators.AnyAsync(o => o.FoldedUtc == null, ct) && !await db.Operators.AnyAsync(o => o.FoldedUtc == null
            && (o.BookedThroughUtc == null || o.BookedThroughUtc < today), ct))
            return new OperatorDay(0, 0, 0, null);

        var operators = await db.Operators
            .Include(o => o.Fleet)
            .Where(o => o.FoldedUtc == null && (o.BookedThroughUtc == null || o.BookedThroughUtc < today))
            .ToListAsync(ct);

        // The build year and hours of an airframe are seeded once, when the
        // carrier first has it.
        var types = await db.AircraftTypes
            .AsNoTracking()
            .ToDictionaryAsync(t => t.JetCardName, ct);
        var started = 0;
        var booked = 0;
        foreach (var op in operators)
        {
            // OfType drops any null values that the lookup returns, so the cost and class sums
            // skip them.
            var fleet = op.Fleet.Select(a => types.GetValueOrDefault(a.TypeName)).OfType<AircraftType>().ToList();
            foreach (var a in op.Fleet.Where(a => a.YearBuilt == 0))
            {
                if (!types.TryGetValue(a.TypeName, out var type)) continue;
                var (year, hours) = OperatorBooks.SeedAirframe(
                    a.Registration, type.Class, this.fleet!.BuildYears(type, now.Year), now.Year, fleetOptions);
                a.YearBuilt = year;
                // The seeded hours are added to any hours already recorded and rounded to one
                // decimal.
                a.AirframeHours = Math.Round(hours + a.AirframeHours, 1);
            }

            var fixedCost = fleet.Sum(t => OperatorBooks.FixedCostPerDay(economy.TypeCosts.GetValueOrDefault(t.JetCardName)))
                + op.Fleet.Sum(a => OperatorBooks.ChargePerDay(a.MonthlyCharge));

            var gap = 0;
            // On an operator's first window, since equals now, so the fade gets zero days.
            var since = op.WindowUtc ?? now;
            var days = (now - since).TotalDays;
            op.WindowRevenue = OperatorBooks.Fade(op.WindowRevenue, days, options);
            op.WindowCosts = OperatorBooks.Fade(op.WindowCosts, days, options);
            op.WindowJobs = OperatorBooks.Fade(op.WindowJobs, days, options);
            op.WindowBlockHours = OperatorBooks.Fade(op.WindowBlockHours, days, options);
            op.WindowUtc = now;

            if (op.BooksFromUtc is null)
            {
                // Opening books grants starting cash and marks today as booked, but charges no
                // costs and leaves gap at zero.
                op.Cash += OperatorBooks.StartingCash(fixedCost, options);
                op.BooksFromUtc = now;
                op.BookedThroughUtc = today;
                started++;
            }
            else
            {
                // Whole days are charged since the last booking; for example, booked through two
                // days ago with fixedCost 1,500 gives days2 = 2 and spend = 3,000.
                var days2 = (today - op.BookedThroughUtc!.Value.Date).Days;
                var spend = fixedCost * days2;
                op.Cash -= spend;
                op.WindowCosts += spend;
                op.BookedThroughUtc = today;
                // DaysInRed grows by the days charged while cash is negative and drops to zero as
                // soon as cash is not.
                op.DaysInRed = op.Cash < 0m ? op.DaysInRed + days2 : 0;
                gap = days2;
                booked++;
            }

            var classes = fleet.Select(t => t.Class);
            // BooksFromUtc has been set in both branches above, so the null-forgiving operator
            // holds here.
            var typical = OperatorBooks.TypicalHours(classes, fleetOptions, options, (now - op.BooksFromUtc!.Value).TotalDays);
            op.UtilizationPercent = OperatorBooks.UtilizationPercent(op.WindowBlockHours, typical);
            op.Health = OperatorBooks.Health(op.Cash, OperatorBooks.MonthlyFixedCosts(fixedCost), op.UtilizationPercent, options);
            if (Basing is { } basing)
                op.BaseGallonsPerDay = FboBasing.GallonsPerDay(op.WindowBlockHours, options.WindowDays, Burn(op, economy), basing);
            // Struggling days grow by the days just charged, so an operator whose books opened
            // today adds none.
            if (op.Health == OperatorHealth.Struggling)
                op.StrugglingDays += gap;
            else
            {
                op.StrugglingDays = 0;
                foreach (var a in op.Fleet)
                    a.RentCheaperFromUtc = null;   // it has recovered; the test begins again
            }
        }

        // Player stays null when trading is off, which also skips closing, starting, drift and
        // basing.
        OperatorTrades? player = options.Trade
            ? await TickAsync(db, now, types, ct)
            : null;

        if (player is not null)
        {
            var (folded, founded) = await CloseAndStartAsync(db, types, now, ct);
            player = player with { Folded = folded, Founded = founded };
        }

        if (player is not null && options.Drift.Enabled)
            player = player with { Drifted = await DriftAsync(db, now, ct) };

        if (player is not null && Basing is not null)
        {
            var (based, moved) = await RunAsync(db, now, ct);
            player = player with { Based = based, Moved = moved };
        }

        // News lines are posted before the save, so they go into the same SaveChangesAsync call as
        // the day's changes.
        if (newswire is not null)
            foreach (var post in _lines)
                await newswire.PostAsync(db, post, ct);

        await db.SaveChangesAsync(ct);

        // Only operators booked in this run are counted as in the red.
        var red = operators.Count(o => o.Health == OperatorHealth.InTheRed);
        logger.LogInformation("The operators' day: {Started} books opened, {Booked} a day further, {Red} in the red",
            started, booked, red);
        return new OperatorDay(started, booked, red, player);
    }
}
