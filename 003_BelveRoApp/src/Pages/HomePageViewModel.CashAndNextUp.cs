/*
 * Builds the home dashboard's cash trend and its Next up rows. ShowCashTrend totals the last
 * thirty days of profit-and-loss ledger lines into a headline, an up-or-down flag and a frozen
 * polyline sized for a 240 by 44 plate. The three Next up methods each add (time, row) pairs to a
 * list the caller owns. ContractsNextAsync runs the agreements pass first. A source that fails to
 * load is logged and skipped without losing rows already added, and the two Safely helpers turn a
 * failure into an empty list or null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Reports;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>Home: a dashboard of the charter business, each row a doorway into the page behind it.</summary>
public sealed partial class HomePageViewModel : PageViewModel
{
    private void ShowCashTrend(IReadOnlyList<BelveRo.Core.Domain.LedgerEntry> lines, DateTime now)
    {
        // The window is the thirty days before now, and only entries in profit and loss count.
        var from = now.AddDays(-30);
        var movement = lines.Where(e => e.OccurredUtc >= from && Statements.InProfitAndLoss(e.Category)).ToList();
        // the line starts at the month's edge, at zero
        var points = new List<DateTime> { from }.Concat(movement.Select(e => e.OccurredUtc)).Append(now).ToList();
        // There is one value per point: the zero at the window start, a running total after each
        // entry, and the final total again at now. For example, +100 then −40 gives [0, 100, 60,
        // 60].
        var vs = new decimal[points.Count];
        int k = 0; decimal held = 0m; vs[k++] = held;
        foreach (var e in movement) { held += e.Amount; vs[k++] = held; }
        vs[k] = held;   // the run to now

        var earned = held;
        // A zero total counts as up.
        CashTrendUp = earned >= 0;
        CashTrend = movement.Count == 0
            ? "Nothing earned or spent on operations in the last 30 days."
            : earned.ToString("+$#,0;-$#,0;$0", Formats.Usd) + " earned in the last 30 days (operations only)";

        // the line sits over the plate of the button (240 by 44), Y growing downward: the run low at the bottom,
        // the high end of it near the top
        var low = vs.Min();
        var span = vs.Max() - low;
        // When every value is equal, as with no movement at all ([0, 0]), a span of 1 avoids
        // dividing by zero, and every point lands at y 46.
        if (span == 0) { span = 1; }
        var curve = new PointCollection();
        for (var i = 0; i < points.Count; i++)
        {
            // The window start maps to x 0 and now maps to 240. Points follow the order of lines
            // as given.
            var x = (points[i] - from).TotalDays / 30.0 * 240;
            // The low maps to y 46 and the high to y 6. In the example above, 100 plots at 6, 60
            // at 22 and 0 at 46.
            var y = 44 - (double)((vs[i] - low) / span) * 40 + 2;
            curve.Add(new System.Windows.Point(x, y));
        }
        // The collection is frozen before it is handed to the bound property.
        curve.Freeze();
        CashPoints = curve;
        // The curve is still built when nothing moved, but HasCashPoints then stays false.
        HasCashPoints = movement.Count > 0;
    }

    /// <summary>Travel agreements for Next up: one offered to us until its offer lapses, and one of ours under review.</summary>
    private async Task AgreementsNextAsync(List<(DateTime At, NextRow Row)> rows, DateTime now)
    {
        // When agreements is null, no agreement rows are added.
        if (agreements is null) { return; }
        AgreementsView view;
        try { view = await agreements.ListAgreementsAsync(); }
        catch (Exception exception) { logger.LogWarning(exception, "Agreements for Next up failed to load"); return; }
        foreach (var ag in view.Agreements)
        {
            // Offers whose expiry has already passed are dropped. The row's time is the expiry.
            if (ag.IsOfferedToMe && ag.OfferExpiresUtc is { } o && o > now)
                rows.Add((o, new NextRow(
                    "IconHandshake",
                    ag.IsRenewal ? $"{ag.FirmName} offers to renew its travel agreement" : $"{ag.FirmName} offers you its travel agreement",
                    $"{ag.ClassTag} and smaller at {ag.Percent:0.#}% of the market. Yours alone until {o:ddd dd MMM HH:mm}Z.",
                    Countdown(o, now), typeof(CharterBoardPageViewModel), "Contracts", false, "Later", "Contracts")));
            // Review rows pass true where offer rows pass false.
            if (ag.IsMine && ag.ReviewsUnder > 0 && ag.NextReviewUtc is { } review)
                rows.Add((review, new NextRow(
                    "IconAlertCircleOutline",
                    $"{ag.FirmName}'s agreement is under review",
                    $"You took {ag.Taken} of its {ag.CallsOffered} first calls: too few at the next review ends it.",
                    Countdown(review, now), typeof(CharterBoardPageViewModel), "Contracts",
                    true, "Later", "Contracts")));
        }
    }

    /// <summary>An operator or its estate for sale: one asking until the ask lapses, and one closing with cash due.</summary>
    private async Task DealsNextAsync(List<(DateTime At, NextRow Row)> rows, DateTime now)
    {
        // When acquisitions is null, no deal rows are added.
        if (acquisitions is null) { return; }
        IReadOnlyList<AcquisitionDealInfo> all;
        try { all = await acquisitions.DealsAsync(); }
        catch (Exception exception) { logger.LogWarning(exception, "Deals for Next up failed to load"); return; }
        foreach (var deal in all)
        {
            var company = deal.Kind == BelveRo.Core.Domain.OperatorDealKind.GoingConcern;
            // Only a quoted deal with an ask expiry and a closing deal with a close time add a
            // row. Every other status, or a missing date, adds nothing.
            switch (deal.Status)
            {
                case BelveRo.Core.Domain.OperatorDealStatus.Asked when deal.AskExpiresUtc is { } until:
                    // A missing ask reads as zero. The flag is true once fewer than 24 hours
                    // remain.
                    rows.Add((until, new NextRow(
                        "IconHandshake",
                        company ? $"{deal.OperatorName}'s estate is for sale" : $"{deal.OperatorName} would sell",
                        $"{(company ? "As one lot" : "It asks")} {deal.Ask.GetValueOrDefault().ToString("C0", Formats.Usd)}, held until {until.ToString("MMM d HH:mm", Formats.Usd)} UTC.",
                        Countdown(until, now), typeof(OperatorPageViewModel), "Operators", (until - now) < TimeSpan.FromHours(24), "Later", deal.OperatorId.ToString())));
                    break;
                case BelveRo.Core.Domain.OperatorDealStatus.UnderOffer when deal.ClosesUtc is { } at:
                    // The financed amount is used when the deal is financed, and zero when the
                    // chosen amount is missing.
                    var due = (deal.Financed ? deal.CashDueFinanced : deal.CashDue).GetValueOrDefault();
                    rows.Add((at, new NextRow(
                        "IconBank",
                        $"{deal.OperatorName} closes",
                        $"{due.ToString("C0", Formats.Usd)} due at the closing; short of it, the deposit is the seller's.",
                        Countdown(at, now), typeof(OperatorPageViewModel), "Operators", (at - now) < TimeSpan.FromHours(24), "Later", deal.OperatorId.ToString())));
                    break;
            }
        }
    }

    /// <summary>Contracts for Next up: one offered to us until its offer lapses, a clash on one of ours, and the next leg of one of ours with none flown yet.</summary>
    private async Task ContractsNextAsync(List<(DateTime At, NextRow Row)> rows, DateTime now)
    {
        // the agreements run with their own offers and reviews
        await AgreementsNextAsync(rows, now);
        // The agreement rows above are already in the list even when contracts is null or the contracts
        // fail to load.
        if (contracts is null) { return; }
        ContractsView all;
        try
        {
            all = await contracts.ListAsync();
            // _hasContract is set only after a successful load. On failure it keeps whatever value
            // it had.
            _hasContract = all.Contracts.Any(c => c.IsMine);
        }
        catch (Exception exception) { logger.LogWarning(exception, "Contracts for Next up failed to load"); return; }
        foreach (var row in all.Contracts)
        {
            var c = row.Contract;
            // The client's name stands in when there is no company.
            var firm = c.ClientCompany ?? c.ClientName;
            var kind = BelveRo.Core.Contracts.ContractRules.KindName(c.Kind).ToLowerInvariant();
            if (row.IsOfferedToMe && c.OfferExpiresUtc is { } offerUp && offerUp > now)
                rows.Add((offerUp, new NextRow(
                    "IconHandshake",
                    c.RenewalOfContractId is null ? $"{firm} offers you its {kind}" : $"{firm} offers to renew its {kind}",
                    $"{row.Tag}, {BelveRo.Core.Economy.Usd.Text(c.PricePerOccurrence)} a flight. Yours alone until {offerUp:ddd dd MMM HH:mm}Z.",
                    Countdown(offerUp, now), typeof(CharterBoardPageViewModel), "Contracts", false, "Later", "Contracts")));
            if (row.IsMine && c.Status == BelveRo.Core.Domain.ContractStatus.Active)
            {
                // A clash row is keyed to now and counts down as "now".
                if (row.Clash is { } clash)
                    rows.Add((now, new NextRow(
                        "IconAlertCircleOutline", $"The {kind} with {firm}: check its aircraft", clash, "now",
                        typeof(CharterBoardPageViewModel), "Contracts",
                        true, "Later", "Contracts")));
                var flownLast = row.Occurrences.Any(o => o.Status == BelveRo.Core.Domain.OccurrenceStatus.Flown);
                // The next leg is shown only while no occurrence has been flown.
                if (!flownLast && row.NextLeg() is { } leg)
                    rows.Add((leg.DepartsUtc, new NextRow(
                        "IconRefresh", $"Next contract flight: {leg.FromIcao} → {leg.ToIcao} for {c.ClientName}",
                        $"{leg.DepartsUtc:ddd dd MMM HH:mm}Z, {BelveRo.Core.Economy.Usd.Text(leg.Price)}. It's booked {all.Terms.BookDaysAhead:0} days ahead with {row.AircraftRegistration ?? "the named aircraft"}.",
                        Countdown(leg.DepartsUtc, now), typeof(CharterBoardPageViewModel), "Contracts", false, "Later", "Contracts")));
            }
        }
    }

    /// <summary>The late alerts, or none when they fail to load.</summary>
    private async Task<IReadOnlyList<BelveRo.Core.Clients.LateAlert>> LateAlertsSafelyAsync()
    {
        // Any failure yields an empty list, and nothing is logged.
        try { return await trips.LateAlertsAsync(); }
        catch { return []; }
    }

    /// <summary>The happening card, or none when it fails to load.</summary>
    private async Task<BelveRo.Core.Happenings.HappeningCard?> HappeningSafelyAsync()
    {
        // Any failure yields null, and nothing is logged.
        try { return await trips.HappeningAsync(); }
        catch { return null; }
    }
}
