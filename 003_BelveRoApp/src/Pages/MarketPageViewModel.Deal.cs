/*
 * The market's deal panel: picking a row, quoting it and taking it. Select shows the row in the
 * panel and quotes it. A quote asks the fleet service for the terms at the chosen destination
 * and payment method, and a newer quote discards an older one's answer; a rental is priced by the
 * hour and needs no quote. Buy takes the deal as quoted (or rents the aircraft), toasts what the
 * service said, and reloads the market.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class MarketPageViewModel
{
    /// <summary>Shows a row in the deal panel and quotes it.</summary>
    [RelayCommand]
    private async Task SelectAsync(MarketRow? row)
    {
        if (row is null) return;
        _selected = row;
        foreach (var r in Used.Concat(New).Concat(Rentals)) r.IsSelected = r == row;
        HasSelection = true;
        SelectedIsRental = row.RentalId is not null;
        SelectedIsUsed = row.ListingId is not null;
        SelectedKind = SelectedIsRental ? "For rent" : SelectedIsUsed ? "Used" : "New from the factory";
        SelectedTitle = row.Title;
        SelectedName = row.InTheSim.Length > 0 ? $"{row.Title} · {row.InTheSim}" : row.Title;
        // The listing's cells: what it seats and reaches, and its airframe's hours and condition.
        SelectedCells.Clear();
        foreach (var (label, value) in new[] { ("Seats", row.Pax > 0 ? $"{row.Pax}" : "—"),
                     ("Range", row.RangeNm > 0 ? $"{row.RangeNm:N0} nm" : "—"), ("Hours", row.HoursText), ("Condition", row.ConditionText) })
            SelectedCells.Add(new Fact(label, value));
        SelectedDetail = row.Detail;
        SelectedNoModelNote = row.NoModelNote;
        SelectedWhere = row.Where;
        SelectedPrice = row.Price;
        OnPropertyChanged(nameof(BuyLabel));
        ShowMap();
        await QuoteAsync();
    }

    /// <summary>Quotes the picked row at the destination and payment method chosen.</summary>
    private async Task QuoteAsync()
    {
        var version = ++_quoteVersion;
        QuoteFacts.Clear();
        QuoteNote = "";
        if (_selected is not { } row) { QuoteText = ""; return; }
        if (row.RentalId is not null)
        {
            QuoteText = row.Note;
            return;
        }
        var to = DeliverTo.Trim().ToUpperInvariant();
        if (to.Length == 0) { QuoteText = "Choose where it's delivered."; return; }
        try
        {
            var (quote, problem) = await fleet.QuoteAsync(row.ListingId, row.NewTypeName, to,
                collectYourself: CollectMyself, leaseToBuyYears: Method == "LeaseToBuy" ? LeaseYears : 0);
            // A newer pick or term has asked since: its answer is the one shown.
            if (version != _quoteVersion) return;
            if (quote is null) { QuoteText = problem ?? "No quote for this aircraft."; return; }
            var method = Enum.TryParse<PaymentMethod>(Method, out var m) ? m : PaymentMethod.Cash;
            QuoteText = $"{Usd(quote.UpFront(method))} now";
            QuoteFacts.Add(new Fact("Price", Usd(quote.Price)));
            if (quote.DeliveryFee > 0 || quote.DeliveryDays > 0)
                QuoteFacts.Add(new Fact("Delivery", $"{Usd(quote.DeliveryFee)} · {FerryTime(quote.DeliveryHours, quote.DeliveryDays)}",
                    $"{quote.FromIcao} → {quote.ToIcao}, {quote.DistanceNm:N0} nm"));
            switch (method)
            {
                case PaymentMethod.Loan:
                    QuoteFacts.Add(new Fact("Down payment", Usd(quote.DownPayment)));
                    QuoteFacts.Add(new Fact("Loan", Usd(quote.LoanAmount), $"{quote.LoanRatePercent:0.##}% · {Usd(quote.LoanMonthlyPayment)} a month"));
                    break;
                case PaymentMethod.Lease:
                    QuoteFacts.Add(new Fact("Deposit", Usd(quote.LeaseDeposit)));
                    QuoteFacts.Add(new Fact("Lease", Usd(quote.LeaseMonthly) + " a month"));
                    break;
                case PaymentMethod.LeaseToBuy:
                    QuoteFacts.Add(new Fact("Deposit", Usd(quote.LeaseToBuyDeposit)));
                    QuoteFacts.Add(new Fact("Lease to buy", Usd(quote.LeaseToBuyMonthly) + " a month",
                        $"{quote.LeaseToBuyYears} years at {quote.LeaseToBuyRatePercent:0.##}%, then {Usd(quote.LeaseToBuyFinal)}"));
                    break;
            }
            QuoteFacts.Add(new Fact("Pay now", Usd(quote.UpFront(method)), $"Cash {Usd(quote.Cash)}", "", true));
            var blockers = await fleet.BuyBlockersAsync(row.ListingId, row.NewTypeName, to, method,
                LeaseYears, collectYourself: CollectMyself);
            if (version != _quoteVersion) return;
            QuoteNote = string.Join(" ", blockers);
        }
        catch (Exception ex)
        {
            if (version != _quoteVersion) return;
            logger.LogWarning(ex, "The market quote couldn't be read");
            QuoteText = "Couldn't quote it: " + ex.Message;
        }
    }

    /// <summary>Takes the deal as quoted, or rents the aircraft.</summary>
    [RelayCommand]
    private async Task BuyAsync()
    {
        if (_selected is not { } row) return;
        try
        {
            IReadOnlyList<string> said = row.RentalId is { } rental
                ? await fleet.RentAsync(rental)
                : await fleet.BuyAsync(row.ListingId, row.NewTypeName, DeliverTo.Trim().ToUpperInvariant(),
                    Enum.TryParse<PaymentMethod>(Method, out var m) ? m : PaymentMethod.Cash, LeaseYears,
                    collectYourself: CollectMyself);
            toasts.Show(BuyLabel, string.Join(" ", said));
            Status = string.Join(" ", said);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        await LoadAsync();
    }
}
