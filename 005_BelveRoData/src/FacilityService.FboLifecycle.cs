/*
 * Runs a charter company's remote FBOs through their whole life: buying or opening one, setting
 * its price adjustment, selling it, and turning earned income into monthly ledger entries.
 * SettleAsync is the shared step. Every public change calls it first under the game lock, so
 * income up to that moment is accrued at the old figures. StandingAsync and ForBasingAsync both
 * rank all unsold FBOs on the field, whoever owns them, through Standing. Writes go through a
 * fresh context from _saveFactory and are saved once, after any news post, and then _pull?.Forget() is
 * called.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>Remote FBOs: taking one over, running it, selling it, and settling its books month by month.</summary>
public sealed partial class FacilityService : IFacilityService
{
    /// <summary>The FBO bought into the books: its price and a first month of staff and rent are booked at once.</summary>
    private async Task<IReadOnlyList<string>> AcquireAsync(
        AirportFbos airport, string fboId, string name, decimal price, bool openedNew,
        FboOfferings offerings, CancellationToken ct)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var monthly = airport.MonthlyCost;
        // Both the price and the first month's staff and rent must be covered. Any problem is
        // returned as a one-item list and nothing is written, while an empty list means success.
        var problem = CashProblem(price, monthly, await LedgerQueries.CashAsync(db, ct));
        if (problem is not null) return [problem];

        // SettledThroughUtc starts at the purchase moment so income accrues only from now.
        // NextPayUtc is a month out because the first month's cost is booked below.
        var now = Now;
        var owned = new OwnedFbo
        {
            CompanyId = company.Id, FboId = fboId, AirportIcao = airport.Icao, Name = name,
            OpenedNew = openedNew, AcquiredUtc = now, PurchasePrice = price,
            MonthlyCost = monthly,
            NextPayUtc = now.AddMonths(1), SettledThroughUtc = now,
        };
        // Offerings are applied only when On is set. Otherwise the new FBO keeps its defaults.
        if (On) Apply(owned, offerings);
        db.OwnedFbos.Add(owned);
        Book(db, company.Id, LedgerCategory.FboPurchase, -price,
            openedNew ? "Opened " + name + " at " + airport.Icao : "Bought " + name + " at " + airport.Icao, now);
        Book(db, company.Id, LedgerCategory.FboCosts,
            -monthly, $"{name} at {airport.Icao}: staff and rent, first month", now);

        // The news post happens only when FBO news is enabled. Its source key includes the minute,
        // so buying the same FBO again later gets a separate key.
        if (_newswire?.Options?.Fbos is { Enabled: true } wire)
            await _newswire.PostAsync(db, NewsPost.Airport(airport.Icao, regionId: null!, kind: openedNew ? "fbo.opened" : "fbo.bought",
                headline: openedNew ? $"{company.Name} opens {name} at {airport.Icao}" : $"{company.Name} takes over {name} at {airport.Icao}",
                key: $"fbo:{fboId}:{company.Id:N}:{now:yyyyMMddHHmm}") with
            { Tone = "Good", Weight = wire.Weight }, ct);
        // The purchase, both ledger entries and the news post are saved together in this one call.
        await db.SaveChangesAsync(ct);
        _pull?.Forget();
        _logger.LogInformation("{Action} FBO {Name} at {Icao} for {Price:N0} USD",
            openedNew ? "Opened" : "Bought", name, airport.Icao, price);
        return [];
    }

    public async Task SetPriceAdjustAsync(Guid id, decimal adjust, CancellationToken ct = default)
    {
        using var gameLock = await _game.EnterAsync(ct);
        // Settle up to now first, so the new figure applies from here on.
        await SettleAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var owned = await db.OwnedFbos.SingleOrDefaultAsync(o => o.Id == id, ct);
        if (owned is null) return;
        // The value is rounded to cents before clamping, so 0.125 becomes 0.13 and then goes
        // through FboEconomics.ClampAdjust. An unknown id returns without any change or error.
        owned.PriceAdjust = FboEconomics.ClampAdjust(decimal.Round(adjust, 2, MidpointRounding.AwayFromZero), _options);
        await db.SaveChangesAsync(ct);
    }

    public async Task<IReadOnlyList<string>> SellAsync(
        Guid id, CancellationToken ct = default)
    {
        NewsPosterOptions? wire;
        string? seller;
        using (await _game.EnterAsync(ct))
        {
            // Settle up to now first, so the income and the value are current.
            await SettleAsync(ct);
            // Ownership is checked through OwnedAsync, and the sale value comes from that view. An
            // id that isn't listed there gets the error message, and nothing is booked.
            var owned = await OwnedAsync(ct);
            var view = owned.FirstOrDefault(v => v.Fbo.Id == id);
            if (view is null) return ["That FBO isn't yours."];
            await using var db = await _saveFactory.CreateDbContextAsync(ct);
            var o = await db.OwnedFbos.SingleAsync(x => x.Id == id, ct);
            var now = Now;
            // The last part-month and any remainder carried over from monthly rounding are booked
            // as income before the sale, and then cleared.
            if (o.AccruedIncome != 0) Book(db, o.CompanyId, LedgerCategory.FboIncome,
                o.AccruedIncome, o.Name + ": income to the sale", now);
            Book(db, o.CompanyId, LedgerCategory.FboSale, view.Value, "Sold " + o.Name + " at " + o.AirportIcao, now);
            // Setting SoldUtc takes the FBO out of later settlements and out of every field's
            // standing.
            o.SoldUtc = now;
            o.AccruedIncome = 0;
            wire = _newswire?.Options?.Fbos;
            // The seller name is looked up only when news is enabled. A missing company also skips
            // the post.
            seller = wire is { Enabled: true } ? await db.Companies.AsNoTracking().Where(c => c.Id == o.CompanyId)
                .Select(c => c.Name).FirstOrDefaultAsync(ct) : null;
            if (seller is not null)
                await _newswire!.PostAsync(db, NewsPost.Airport(o.AirportIcao, regionId: null!, kind: "fbo.sold",
                    headline: $"{seller} sells {o.Name} at {o.AirportIcao}",
                    key: $"fbo.sold:{o.Id:N}") with { Weight = wire!.Weight }, ct);
            await db.SaveChangesAsync(ct);
            _pull?.Forget();
        }
        return [];
    }

    private async Task SettleAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct); // one settlement at a time
        try
        {
            await using var db = await _saveFactory.CreateDbContextAsync(ct);
            var now = Now;
            // Only unsold FBOs that are behind now are loaded. An FBO settled at exactly now is
            // skipped.
            var owned = await db.OwnedFbos.Where(f => f.SoldUtc == null && f.SettledThroughUtc < now).ToListAsync(ct);

            foreach (var f in owned)
            {
                // The current share and daily income are applied to the whole span being settled,
                // however many months it covers.
                var (_, share, daily, _, _, _, _) = await StandingAsync(f, ct);
                // If the tier has no entry in VisitsPerDay, the count is zero, and so are the
                // accrued visits.
                var visitsPerDay = _options.VisitsPerDay.GetValueOrDefault((await _fuel.TierAsync(f.AirportIcao, ct)).ToString())
                                   * await VisitsFactorAsync(f.AirportIcao, ct) * share;
                var from = f.SettledThroughUtc;
                // The span is cut at each month boundary. For example, from Jan 20 12:00 to Mar 5
                // it gives 11.5 days to Feb 1, which is booked, then Feb 1 to Mar 1, which is
                // booked, then Mar 1 to Mar 5, which stays accrued.
                while (from < now)
                {
                    // Accrue to the end of this calendar month (or to now), and book the month once it has turned.
                    var monthEnd = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(1);
                    var to = monthEnd < now ? monthEnd : now;
                    var days = (decimal)(to - from).TotalDays;
                    // Each segment is rounded to cents before it is added, so accrued income is
                    // always a whole number of cents.
                    f.AccruedIncome += decimal.Round(daily * days, 2, MidpointRounding.AwayFromZero);
                    f.AccruedVisits += visitsPerDay * (double)days;
                    from = to;
                    if (from == monthEnd && f.AccruedIncome != 0)
                    {
                        // Only whole dollars are booked, and the rest carries over. For example,
                        // 1234.56 books 1235 and leaves -0.44 for the next month.
                        var booked = decimal.Round(f.AccruedIncome, 0, MidpointRounding.AwayFromZero);
                        if (booked != 0)
                            Book(db, f.CompanyId, LedgerCategory.FboIncome, booked,
                                $"{f.Name} at {f.AirportIcao}: {f.AccruedVisits:N0} visits, {monthEnd.AddDays(-1):MMMM yyyy}", monthEnd);
                        f.AccruedIncome -= booked;
                        f.AccruedVisits = 0;
                    }
                }
                // After the loop, SettledThroughUtc always equals now, so the next call starts
                // exactly where this one stopped.
                f.SettledThroughUtc = now;
            }
            await db.SaveChangesAsync(ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>One FBO's standing at its field: its Jet A price, its share of the visits, its daily
    /// income (based operators included), its tier, its scores and its load.</summary>
    private async Task<(decimal Price, double Share, decimal Daily, FboTier Tier, FboScores? Scores, double Load,
        IReadOnlyList<BasedOperatorView> Based)>
        StandingAsync(OwnedFbo f, CancellationToken ct)
    {
        var quote = await _fuel.QuoteAsync(f.AirportIcao, ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Every owner's FBOs on the field, not just this company's.
        var owned = await db.OwnedFbos.IgnoreQueryFilters(["Company"])
            .AsNoTracking().Where(o => o.AirportIcao == f.AirportIcao && o.SoldUtc == null).ToListAsync(ct);
        var visits = await VisitsFactorAsync(f.AirportIcao, ct);
        var (shares, scores, loads) = Standing(quote, owned, visits);
        var price = quote.Prices.FirstOrDefault(p => p.Fbo.Id == f.FboId);
        // If the quote has no price for this FBO, it gets zero share and income, the Independent
        // tier and no scores.
        if (price is null)
            return (decimal.Zero, 0, decimal.Zero, FboTier.Independent, null, 0, []);
        var share = shares.GetValueOrDefault(f.FboId);
        var (basedIncome, based) = (await BasedAsync(quote, ct)).GetValueOrDefault(f.FboId);
        // Daily income is the field's visit income for this share, plus income from based
        // operators, which is zero when none are listed.
        return (price.JetA, share,
            FboEconomics.DailyIncome(quote.Setup.Tier, share, price.JetA, quote.CostBasis, _options, visits) + basedIncome,
            price.Fbo.Tier,
            On ? scores.GetValueOrDefault(f.FboId) : null,
            loads.GetValueOrDefault(f.FboId), based ?? []);
    }

    private BasingOptions Basing => _options.Basing;

    /// <summary>The FBOs at a field an operator may base at, with their price, scores and first owner.</summary>
    public async Task<(IReadOnlyList<BasingFbo> Fbos, decimal CostBasis, AirportTier Tier)> ForBasingAsync(
        string icao, CancellationToken ct = default)
    {
        // The ICAO is trimmed and upper-cased so that it matches the stored airport codes.
        icao = icao.Trim().ToUpperInvariant();
        var quote = await _fuel.QuoteAsync(icao, ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var owned = await db.OwnedFbos.IgnoreQueryFilters(["Company"])
            .AsNoTracking().Where(o => o.AirportIcao == icao && o.SoldUtc == null).ToListAsync(ct);
        var (_, scores, _) = Standing(quote, owned, await VisitsFactorAsync(icao, ct));
        // When several companies hold the same FboId, the earliest acquirer is reported as the
        // first owner.
        var owners = owned.GroupBy(o => o.FboId)
            .ToDictionary(g => g.Key, g => g.OrderBy(o => o.AcquiredUtc).First().CompanyId);
        // Only the first price for each FBO id is kept. Scores are filled in only when On is set,
        // and the owner is null when nobody holds the FBO.
        var fbos = quote.Prices.GroupBy(p => p.Fbo.Id).Select(g => g.First())
            .Select(p => new BasingFbo(p.Fbo.Id, p.Fbo.Name, p.Fbo.Tier, p.JetA,
                On ? scores.GetValueOrDefault(p.Fbo.Id) : null,
                owners.TryGetValue(p.Fbo.Id, out var owner) ? owner : null))
            .ToList();
        return (fbos, quote.CostBasis, quote.Setup.Tier);
    }
}
