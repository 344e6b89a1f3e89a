/*
 * Reads and advances a company's bids for rival operators. ApproachAsync opens a deal as
 * Approached. AnswerAsync later either ends it or moves it to Asked, storing the ask and a JSON
 * book. WithdrawAsync closes any open deal and hands a Priced deal's deposit to the seller. Info
 * rebuilds the money figures for display from the deal row through FleetShares and the
 * Acquisitions rules. Outcomes are posted as company news and staged in _toasts, which
 * SaveAndToastAsync delivers only after the save succeeds.
 */
using System.Globalization;
using System.Text.Json;

using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    private AcquisitionDealInfo Info(OperatorDeal d, Operator? op)
    {
        // A null or empty BookJson gives no book, so FleetShares then counts no owned aircraft.
        var book = d.BookJson is { Length: > 0 } json ? JsonSerializer.Deserialize<AcquisitionBook>(json) : null;
        // An agreed price takes precedence over the ask; with neither, all payment figures stay
        // null.
        var price = d.PriceUsd ?? d.AskUsd;
        decimal? cashDue = null, financedDue = null, loans = null;
        var deposit = d.DepositUsd;
        if (price is { } p)
        {
            // A stored deposit is kept as it is. Otherwise an Estate deal has none and a purchase
            // gets a computed one, which is shown here but never written back to the row.
            deposit ??= d.Kind == OperatorDealKind.Estate ? 0m : Acquisitions.Deposit(p, _options);
            var shares = FleetShares(book, p, d.WorkUsd);
            // The two calls differ only in the financed flag, giving the cash due both without and
            // with loans.
            cashDue = Acquisitions.CashDue(p, deposit.Value, shares, false, _fleetOptions.LoanDownPaymentPercent);
            financedDue = Acquisitions.CashDue(p, deposit.Value, shares, true, _fleetOptions.LoanDownPaymentPercent);
            loans = Acquisitions.Loans(shares, _fleetOptions.LoanDownPaymentPercent);
        }
        var band = d.CounterOddsPercent is { } odds ? Acquisitions.Band(odds, _options) : null;
        // A minimum counter is offered only while the deal is Asked, no counter has been made and
        // an ask exists.
        decimal? minCounter = d.Status == OperatorDealStatus.Asked && d.CounterUsd is null && d.AskUsd is { } ask
            ? Acquisitions.MinCounter(ask, Parts(d), _options, Ties)
            : null;
        return new AcquisitionDealInfo(d.Id, d.OperatorId, op?.Name ?? d.OperatorName, d.Kind, d.Status, State(d),
            d.AnswerDueUtc, d.AskUsd, d.FleetValueUsd, d.WorkUsd, d.LeanPercent, d.AskExpiresUtc, minCounter, d.CounterUsd,
            band, d.CounterDueUtc, d.PriceUsd, deposit, d.Financed, d.ClosesUtc, cashDue, financedDue, loans, d.Note, book);
    }

    /// <summary>
    /// Missing parts count as zero: a fleet of 2,000,000 with no work recorded gives 2,000,000.
    /// </summary>
    private static decimal Parts(OperatorDeal d) => d.FleetValueUsd + d.WorkUsd;

    private static decimal FleetShares(AcquisitionBook? book, decimal price, decimal work)
    {
        // Leased aircraft are left out, since only owned aircraft carry a share of the price.
        var owned = book?.Fleet.Where(a => !a.Leased).Select(a => a.Value).ToList() ?? [];
        // Only the first list from Shares is summed; with no owned aircraft the share is 0.
        return owned.Count != 0 ? Acquisitions.Shares(owned, price, work).Item1.Sum() : 0m;
    }

    /// <summary>
    /// When a date is missing it falls back to ApproachedUtc, and a missing amount shows as 0. For
    /// ended states, a stored Note replaces the default line.
    /// </summary>
    private static string State(OperatorDeal d) => d.Status switch
    {
        OperatorDealStatus.Approached => $"Asked whether it would sell: it answers by {Day(d.AnswerDueUtc ?? d.ApproachedUtc)}.",
        OperatorDealStatus.Asked => $"It asks {Usd(d.AskUsd ?? 0m)}, held until {Day(d.AskExpiresUtc ?? d.ApproachedUtc)}.",
        OperatorDealStatus.Countered => $"You countered at {Usd(d.CounterUsd ?? 0m)}: it answers by {Day(d.CounterDueUtc ?? d.ApproachedUtc)}.",
        OperatorDealStatus.UnderOffer => $"Under offer at {Usd(d.PriceUsd ?? 0m)}: it closes on {Day(d.ClosesUtc ?? d.ApproachedUtc)}.",
        OperatorDealStatus.Closed => $"Bought for {Usd(d.PriceUsd ?? 0m)}.",
        OperatorDealStatus.Declined => "It isn't for sale.",
        OperatorDealStatus.Failed => d.Note ?? "The closing failed: the deposit was the seller's.",
        OperatorDealStatus.Withdrawn => d.Note ?? "You walked away.",
        OperatorDealStatus.Lapsed => d.Note ?? "The ask lapsed.",
        _ => d.Status.ToString(),
    };

    private async Task<BuyerFacts> FactsAsync(SaveDbContext db, Company company, CancellationToken ct)
    {
        // Counts live aircraft the company holds outright or on finance; deleted ones are
        // excluded.
        var owned = await db.Aircraft.AsNoTracking()
            .CountAsync(a => a.DeletedUtc == null && a.Tenure == AircraftTenure.Owned, ct);
        var days = (Now - company.CreatedUtc).TotalDays;
        var trips = await FinanceService.DeliveredTripsAsync(db, ct);
        return new BuyerFacts(days, trips, company.AverageReputation, owned, company.IsSandbox);
    }

    /// <summary>
    /// Returns the first reason the operator can't be dealt with, or null if none applies.
    /// AnswerAsync reads op.Health once nothing here stands against the deal.
    /// </summary>
    private string? NotTrading(Operator op, DateTime now)
    {
        if (op.AcquiredByCompanyId is not null) return $"{op.Name} has been bought.";
        if (op.FoldedUtc is not null) return $"{op.Name} has closed.";
        if (op.BooksFromUtc is not { } from) return $"{op.Name} has no books to sell on yet.";
        // If MinBookDays were 30 and the books start on Mar 1, the message names Mar 31 as the
        // first readable day.
        if ((now - from).TotalDays < _options.MinBookDays)
            return $"{op.Name} is too new to sell: its books can be read from {from.AddDays(_options.MinBookDays).ToString("MMM d", CultureInfo.InvariantCulture)}.";
        return op.Fleet.Count == 0 ? $"{op.Name} has no aircraft." : null;
    }

    /// <inheritdoc />
    public async Task<AcquisitionResult> ApproachAsync(Guid operatorId, CancellationToken ct = default)
    {
        // The scope from EnterAsync stays open until the new deal is saved, so the checks and the
        // insert run inside it.
        using (await _game.EnterAsync(ct))
        {
            await using var db = await _saves.CreateDbContextAsync(ct);
            var company = await db.Companies.SingleAsync(ct);
            var now = Now;
            // Read without tracking, because the approach never changes the operator.
            var op = await db.Operators.AsNoTracking().Include(o => o.Fleet).FirstOrDefaultAsync(o => o.Id == operatorId, ct);
            if (op is null) return new(false, "There is no such operator.");
            var facts = await FactsAsync(db, company, ct);
            var problem = await BuyAsync(company, op, facts, Acquisitions.Gates(facts, _options), now, db, ct);
            if (problem is not null) return new(false, problem);
            var deal = new OperatorDeal
            {
                CompanyId = company.Id,
                OperatorId = op.Id,
                OperatorName = op.Name,
                RegionId = op.RegionId,
                Kind = OperatorDealKind.GoingConcern,
                Status = OperatorDealStatus.Approached,
                ApproachedUtc = now,
                AnswerDueUtc = Acquisitions.Within(now, _options.AnswerHours, _rolls.Percent() / 100),
            };
            db.OperatorDeals.Add(deal);
            await db.SaveChangesAsync(ct);
            _logger.LogInformation("{Company} asks whether {Operator} would sell", company.Name, op.Name);
            // AnswerDueUtc was set just above when the deal was built.
            return new(true, $"You asked {op.Name} whether it would sell. It answers by {Day(deal.AnswerDueUtc!.Value)}.");
        }
    }

    /// <inheritdoc />
    public async Task<AcquisitionResult> WithdrawAsync(Guid dealId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var now = Now;
        // Filtering on CompanyId means only the company's own deals can be withdrawn.
        var deal = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId && d.CompanyId == company.Id, ct);
        if (deal is null || !OperatorDeal.Open.Contains(deal.Status))
            return new(false, "There is nothing to walk away from.");
        // Only a deal under offer has paid a deposit; walking away at any earlier stage costs nothing.
        var lost = deal.Status == OperatorDealStatus.UnderOffer ? deal.DepositUsd ?? 0m : 0m;
        // The operator is tracked here, so its cash gain is saved with the deal. With a deposit of
        // 150,000 its Cash rises by 150,000. If the operator row is gone, the deposit goes
        // nowhere.
        if (lost > 0 && await db.Operators.FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct) is { } op) op.Cash += lost;
        deal.Status = OperatorDealStatus.Withdrawn;
        deal.EndedUtc = now;
        deal.Note = lost > 0 ? $"You walked away after the deposit: {Usd(lost)} went to {deal.OperatorName}." : "You walked away.";
        await db.SaveChangesAsync(ct);
        return new(true, lost > 0 ? $"You walked away from {deal.OperatorName}. The {Usd(lost)} deposit is the seller's." : $"You walked away from {deal.OperatorName}. Nothing was paid.");
    }

    /// <summary>
    /// Returns 1 when the deal changed and 0 otherwise. Because only Approached deals are handled,
    /// a repeated call on an answered deal does nothing.
    /// </summary>
    private async Task<int> AnswerAsync(Guid dealId, DateTime now, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var deal = await db.OperatorDeals.FirstOrDefaultAsync(d => d.Id == dealId, ct);
        if (deal is not { Status: OperatorDealStatus.Approached }) return 0;
        var company = await db.Companies.SingleAsync(ct);
        var op = await db.Operators.Include(o => o.Fleet).FirstOrDefaultAsync(o => o.Id == deal.OperatorId, ct);
        if (op is null || NotTrading(op, now) is not null)
            return await EndAsync(db, company, deal, OperatorDealStatus.Lapsed, $"{deal.OperatorName} is no longer trading: there is nothing to buy.", now, ct);
        var health = op.Health;
        // A roll at or above the willingness percent declines. With willingness 35, a roll of 40
        // declines and a roll of 20 goes on to an ask.
        if (_rolls.Percent() >= Acquisitions.WillingPercent(health, await StandingAsync(db, company.Id, op.Id, now, ct), _options))
            return await EndAsync(db, company, deal, OperatorDealStatus.Declined, $"{op.Name} isn't for sale. You can ask again from {now.AddDays(_options.DeclinedCooldownDays).ToString("MMM d", CultureInfo.InvariantCulture)}.", now, ct);
        var (book, parts) = await AcquisitionBookAsync(db, company, op, now, ct);
        deal.Status = OperatorDealStatus.Asked;
        deal.AskUsd = parts.Ask;
        deal.FleetValueUsd = parts.Fleet;
        deal.WorkUsd = parts.Work;
        deal.LeanPercent = parts.LeanPercent;
        deal.AskExpiresUtc = now.AddHours(_options.AskHours);
        // The book is kept as JSON so Info can rebuild fleet shares later without recomputing it.
        deal.BookJson = JsonSerializer.Serialize(book);
        await Tell(db, company, "answer", deal,
            $"{op.Name} would sell: it asks {Usd(parts.Ask)}, its fleet and three years of its work, held until {Day(deal.AskExpiresUtc.Value)}. Its book is open to you.", "Good");
        await SaveAndToastAsync(db, ct);
        return 1;
    }

    /// <summary>Takes the open ask off the board and says what happened to it.</summary>
    private async Task<int> EndAsync(SaveDbContext db, Company company, OperatorDeal deal, OperatorDealStatus status, string line, DateTime now, CancellationToken ct, string kind = "answer")
    {
        deal.Status = status;
        deal.EndedUtc = now;
        deal.Note = line;
        // Failed deals are posted under "failed" whatever kind is passed. Only a decline uses the
        // milder Info tone.
        await Tell(db, company, status == OperatorDealStatus.Failed ? "failed" : kind, deal, line, status == OperatorDealStatus.Declined ? "Info" : "Warn");
        await SaveAndToastAsync(db, ct);
        return 1;
    }

    private async Task Tell(SaveDbContext db, Company company, string what, OperatorDeal deal, string line, string tone)
    {
        // The third argument joins the prefix, the kind, the deal id in N format and the status.
        await _newswire.PostAsync(db, NewsPost.Company(company.Id, $"{Prefix}{what}", line, $"{Prefix}{what}:{deal.Id:N}:{deal.Status}") with
            {
                Tone = tone,
                Weight = 60,
                OperatorId = deal.OperatorId,
            });
        // The toast is only staged here; it is shown after SaveAndToastAsync saves.
        _toasts.Add((company.Id, line));
    }

    /// <summary>As the other dealings: a failed save drops what was staged rather than saying something in its place.</summary>
    private async Task SaveAndToastAsync(SaveDbContext db, CancellationToken ct)
    {
        try { await db.SaveChangesAsync(ct); }
        catch { _toasts.Clear(); throw; }
        // If _companyNews is null, the staged toasts are dropped, though the list is still cleared.
        foreach (var (companyId, line) in _toasts) _companyNews?.Add(companyId, line, Now);
        _toasts.Clear();
    }
}
