/*
 * Presents one acquisition sheet, either an operator's sale or a closing estate's, as text lines
 * and row lists, and sends the player's ask, counter, accept and walk-away to the acquisition
 * service. Every property is computed from the sheet given at construction, except the gates,
 * which are translated once, and with no deal the lists and lines are empty. Each command confirms
 * through a dialog and then goes through CallAsync, which shows the server's message and awaits
 * the refresh callback only when the server reports the step done. The Can properties decide which
 * steps are offered: countering needs an operator deal on offer with a floor, accepting needs a
 * deal on offer, and asking needs buying enabled, no problem and no live deal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Dialogs;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// One world's buying a <em>line operator</em>: the panel for it.
/// </summary>
/// <remarks>
/// <para>
/// Every step is on the server: asking, countering once, accepting, walking away. Nothing here is
/// authoritative; the server changes the deal and this panel renders it.
/// </para>
/// <para>
/// Two deals wear this one panel. An operator's sale works through a <em>deposit</em> and a
/// <em>financing</em> choice. An estate's sale is immediate: one accept, no counter and no deposit.
/// </para>
/// </remarks>
public sealed partial class AcquisitionPanel : ObservableObject
{
    /// <summary>
    /// Invariant culture, so amounts, percentages and dates are formatted the same on every
    /// machine, and the counter box is always parsed with "." as the decimal point.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;

    private readonly IAcquisitionService service;
    /// <summary>
    /// Never replaced, so every computed property reflects this snapshot. A changed deal reaches
    /// the player only through refresh.
    /// </summary>
    private readonly AcquisitionSheet sheet;
    /// <summary>
    /// Awaited only after the server reports a step done. A refusal or failure leaves the sheet as
    /// it was.
    /// </summary>
    private readonly Func<Task> refresh;

    /// <summary>The buyer's counter, in dollars, as typed.</summary>
    [ObservableProperty]
    private string counterText = "";

    /// <summary>Buying with an aircraft loan against the fleet; off buys for cash.</summary>
    [ObservableProperty]
    private bool financed;

    /// <summary>What the server said the last time the player asked (empty before that).</summary>
    [ObservableProperty]
    private string result = "";

    public AcquisitionPanel(IAcquisitionService service, AcquisitionSheet sheet, Func<Task> refresh)
    {
        this.service = service;
        this.sheet = sheet;
        this.refresh = refresh;
        // Built once. An estate shows no gates even if the sheet lists some, and each met gate
        // reads "Met" with the Good tone, otherwise "Not yet" with Warn.
        Gates = IsEstateOf(sheet)
            ? Array.Empty<OperatorLine>()
            : sheet.Gates.Select(g => new OperatorLine(g.Name, g.Detail, g.Met ? "Met" : "Not yet", g.Met ? "Good" : "Warn")).ToList();
    }

    /// <summary>
    /// Null before any deal exists. The deal-based lines and lists then fall back to empty, and
    /// IsEstate is false, so the panel reads as an operator's sale.
    /// </summary>
    private AcquisitionDealInfo? Deal => sheet.Deal;

    /// <summary>Whether the deal is an estate's sale.</summary>
    public bool IsEstate => IsEstateOf(sheet);

    /// <summary>The panel's heading.</summary>
    public string Title => IsEstate ? "Buy its estate" : "Buy this operator";

    /// <summary>
    /// The panel's preamble, the buyer's caution for an operator's and the mechanic's for an
    /// estate's.
    /// </summary>
    public string Intro => IsEstate
        ? $"{sheet.OperatorName} is closing. Its aircraft, crews and regulars sell as one lot, at the closing's prices, to the first buyer."
        : $"Ask {sheet.OperatorName} whether it would sell. Its fleet, crews and regulars sell for near its fleet's value and a few years of its work.";

    /// <summary>The gates, once, translated: an estate's sale has none.</summary>
    public IReadOnlyList<OperatorLine> Gates { get; }

    /// <summary>
    /// True only when a deal exists and its kind is Estate. A sheet with no deal is treated as an
    /// operator.
    /// </summary>
    private static bool IsEstateOf(AcquisitionSheet s) => s.Deal?.Kind == OperatorDealKind.Estate;

    /// <summary>Why the buying is closed, if it is.</summary>
    public string Problem => sheet.Enabled || Deal is not null
        ? sheet.Problem ?? ""
        : "Buying operators is paused in this world.";

    /// <summary>The deal's state, in the player's words.</summary>
    public string State => Deal?.State ?? "";

    /// <summary>Your reading of the crew market, or nothing.</summary>
    public string CapLine => sheet.CrewsCapLine ?? "";

    /// <summary>What the price is made of, and the ask or the price.</summary>
    public IReadOnlyList<OperatorLine> Parts => Deal?.Ask is { } ask
        ? new[]
        {
            new OperatorLine("Its fleet", "What its aircraft are worth at a closing's condition", Usd.Text(Deal!.Fleet ?? 0m), "Muted"),
            new OperatorLine("Its work", IsEstate ? "An estate sells at its fold prices: no work, no lean" : "Three years of a well-run margin on its revenue", Usd.Text(Deal!.Work ?? 0m), "Muted"),
            new OperatorLine("The lean", "Its health and your standing with it", string.Create(Us, $"{Deal!.LeanPercent.GetValueOrDefault():+0.#;-0.#;0}%"), "Muted"),
            new OperatorLine(Deal!.Price is null ? "The ask" : "The price",
                             Deal.Price is null && Deal.AskExpiresUtc is { } until ? "Held until " + until.ToString("MMM d HH:mm 'UTC'", Us) : "", Usd.Text(Deal.Price ?? ask), "Accent")
        }
        : Array.Empty<OperatorLine>();

    /// <summary>The operator's book as the buyer sees it: trailing numbers, not an itemization.</summary>
    public IReadOnlyList<OperatorLine> Book => Deal?.Book is { } book
        ?
        [
            new OperatorLine("Cash", "Stays with the seller", Usd.Text(book.Cash), "Muted"),
            new OperatorLine("Revenue and costs", string.Create(Us, $"Over its last {book.WindowDays:0} days"), Usd.Text(book.WindowRevenue) + " / " + Usd.Text(book.WindowCosts), "Muted"),
            new OperatorLine("Utilization", "Its fleet's hours against a typical year",
                             book.UtilizationPercent is { } u ? string.Create(Us, $"{u:0}%") : "Not known", "Muted"),
            new OperatorLine("Health", "", book.Health?.ToString() ?? "Not known", "Muted"),
            new OperatorLine("Regulars", $"{book.RegularsInYourRegion} in your region", book.Regulars.ToString(Us), "Muted"),
            new OperatorLine("Bookings still to fly", "Already paid to it; their clients come to you as they land", book.BookingsToFly.ToString(Us), "Muted"),
            new OperatorLine("Crews that come", "A crew an aircraft, as its book pays", string.Create(Us, $"{book.Captains} captains, {book.FirstOfficers} first officers"), "Muted"),
            new OperatorLine("The market's bid today", "What selling its owned fleet would bring", Usd.Text(book.MarketBid), "Muted"),
            .. book.Contracts.Select(c => new OperatorLine("Contract in force", c, "Offered on", "Info"))
        ]
        : Array.Empty<OperatorLine>();

    /// <summary>What moves, and what it reads as.</summary>
    public IReadOnlyList<OperatorLine> Fleet => Deal?.Book is { } book
        ? book.Fleet.Select(a => new OperatorLine(a.Registration + " · " + a.Model,
                                                  "At " + a.AtIcao + (a.Busy ? ", busy: it joins once free" : "") + (a.Leased ? ", a lease at " + Usd.Text(a.MonthlyCharge) + " a month" : ", worth " + Usd.Text(a.Value)),
                                                  a.Leased ? "Lease" : a.Share is { } share ? Usd.Text(share) : "",
                                                  a.Busy ? "Warn" : "Muted")).ToList()
        : Array.Empty<OperatorLine>();

    /// <summary>What closing asks for cash today, the deposit aside.</summary>
    public string Due => Deal is { CashDue: { } cash, CashDueFinanced: { } financed, Loans: { } loans }
        ? $"Due at the closing: {Usd.Text(cash)} in cash, or {Usd.Text(financed)} with the fleet on aircraft loans ({Usd.Text(loans)} lent). You hold {Usd.Text(sheet.Cash)}."
        : "";

    /// <summary>Whether the deal can be asked for right now.</summary>
    public bool CanApproach => !IsEstate && sheet.Enabled && sheet.Problem is null
                                 && Deal?.Status is not (OperatorDealStatus.Approached or OperatorDealStatus.Asked
                                                        or OperatorDealStatus.Countered or OperatorDealStatus.UnderOffer);

    /// <summary>Whether the player may counter one.</summary>
    public bool CanCounter => !IsEstate && Deal is { Status: OperatorDealStatus.Asked, MinCounter: not null };

    /// <summary>Whether the player may take one.</summary>
    public bool CanAccept => Deal is { Status: OperatorDealStatus.Asked };

    /// <summary>Whether the player may walk away from one.</summary>
    public bool CanWithdraw => Deal is not null && Deal.Status is OperatorDealStatus.Approached or OperatorDealStatus.Asked or OperatorDealStatus.Countered or OperatorDealStatus.UnderOffer;

    /// <summary>The counter's floor, to the side of the box.</summary>
    public string CounterHint => Deal?.MinCounter is { } floor
        ? "From " + Usd.Text(floor) + ", under the ask; one counter a deal."
        : "";

    /// <summary>
    /// Strips "$" and ",", trims, and parses; zero, a negative or unreadable text gives null. For
    /// example "$1,250,000" gives 1250000, and "1.250.000" gives null. The floor shown in
    /// CounterHint is not checked here; the server judges the price.
    /// </summary>
    private decimal? Counter => decimal.TryParse(CounterText.Replace("$", "").Replace(",", "").Trim(), NumberStyles.Number, Us, out var c) && c > 0 ? c : null;

    /// <summary>Asks the operator whether it would sell.</summary>
    [RelayCommand]
    private async Task ApproachAsync()
    {
        // Cancelling returns before any call, so Result keeps its last message.
        if (!AppDialog.Confirm("Ask " + sheet.OperatorName + " whether it would sell?\n\nNothing is charged. It answers within a few days; a no means 90 days before you can ask again.", "Ask", "Cancel"))
            return;
        await CallAsync(() => service.ApproachAsync(sheet.OperatorId));
    }

    /// <summary>Counters, for an operator's sale.</summary>
    [RelayCommand]
    private async Task CounterAsync()
    {
        // An empty or unreadable counter is reported in Result and never reaches the dialog or the
        // server.
        if (Counter is not { } price) { Result = "Write your counter in dollars."; return; }
        if (!AppDialog.Confirm("Counter at " + Usd.Text(price) + "?\n\nOne counter a deal. A yes holds that price for a day; a no leaves its ask as it was.", "Counter", "Cancel"))
            return;
        // Deal is read when CallAsync runs the lambda, inside its try.
        await CallAsync(() => service.CounterAsync(Deal!.Id, price));
    }

    /// <summary>Accepts, and names what comes due.</summary>
    [RelayCommand]
    private async Task AcceptAsync()
    {
        var deal = Deal!;
        // The ask is what the player accepts. A missing ask shows as zero in the dialog.
        var price = deal.Ask ?? 0m;
        // The toggle picks which amount the dialog names. For example, with CashDue 1,800,000 and
        // CashDueFinanced 600,000, financing shows 600,000. If the picked amount is null, the
        // message falls back to the full price.
        var due = Financed ? deal.CashDueFinanced : deal.CashDue;
        // An estate's wording has no deposit and says it is owned at once. An operator's wording
        // names the deposit paid now and warns that failing to pay the amount due at closing loses
        // that deposit.
        var message = IsEstate
            ? $"Buy {sheet.OperatorName}'s estate for {Usd.Text(price)}?\n\nIt's yours at once: {Usd.Text(due ?? price)} now{(Financed ? ", the rest on aircraft loans" : "")}."
            : $"Accept {Usd.Text(price)} for {sheet.OperatorName}?\n\nYou pay a {Usd.Text(deal.Deposit ?? 0m)} deposit now. At the closing, {Usd.Text(due ?? price)} is due{(Financed ? ", the fleet on aircraft loans" : " in cash")}; short of it, the closing fails and the deposit is the seller's.";
        if (!AppDialog.Confirm(message, IsEstate ? "Buy" : "Accept", "Cancel"))
            return;
        // The toggle's value at confirmation goes to the server, which decides the terms.
        await CallAsync(() => service.AcceptAsync(deal.Id, Financed));
    }

    /// <summary>Withdraws, telling what goes with a walk.</summary>
    [RelayCommand]
    private async Task WithdrawAsync()
    {
        var deal = Deal!;
        // The loss of the deposit is mentioned only once a deal is under offer (accepted) with a
        // positive deposit. For example, UnderOffer with a 50,000 deposit warns of losing it, and
        // Asked says nothing is charged.
        var message = deal.Status == OperatorDealStatus.UnderOffer && deal.Deposit is > 0
            ? $"Walk away from {sheet.OperatorName}?\n\nThe {Usd.Text(deal.Deposit!.Value)} deposit is the seller's."
            : $"Walk away from {sheet.OperatorName}?\n\nNothing is charged.";
        // The second button keeps the deal and makes no call.
        if (!AppDialog.Confirm(message, "Walk away", "Keep the deal"))
            return;
        await CallAsync(() => service.WithdrawAsync(deal.Id));
    }

    /// <summary>
    /// Runs every server step the same way: the server's message always replaces Result, and the
    /// panel refreshes only on a finished step.
    /// </summary>
    private async Task CallAsync(Func<Task<AcquisitionResult>> call)
    {
        try
        {
            var result = await call();
            // Set before the refresh, so a refused step still shows the server's reason.
            Result = result.Message;
            // Done is the only trigger for re-reading the sheet. A step the server turns down
            // leaves the deal shown unchanged.
            if (result.Done) await refresh();
        }
        catch (Exception ex) { Result = "Couldn't reach the server: " + ex.Message; }
    }
}
