/*
 * Acquires an aircraft from a market listing or as a new build, returning a list of messages that
 * is empty on success. It takes a quote, checks it against the company's cash and credit, then
 * creates the aircraft with its ferry hours and history. It records any lease, lease-to-buy or
 * loan as a Loan and posts the matching ledger entries. It may make the aircraft active and may
 * post delivery news, and everything is saved once at the end.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>Acquisition of aircraft: price, delivery, and terms.</summary>
public sealed partial class FleetService : IFleetService
{
    public async Task<IReadOnlyList<string>> BuyAsync(
        Guid? listingId, string? newTypeName, string toIcao, PaymentMethod method, int leaseYears = 0,
        CancellationToken ct = default, bool collectYourself = false)
    {
        // The scope is held until the method returns, so quoting, checking and saving all happen
        // inside it.
        using var _ = await _game.EnterAsync(ct);
        var (quote, error) = await QuoteAsync(listingId, newTypeName, toIcao, ct, collectYourself, leaseYears);
        // A failed quote comes back as a one-item list holding its error message.
        if (quote is null) { return [error]; }

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        // Checks the quote's cash and available credit against the chosen payment method; any
        // message stops the purchase before anything is written.
        var blockers = Blockers(quote, method, leaseYears, quote.Cash, quote.CreditAvailable, company);
        if (blockers.Count > 0) { return blockers; }

        var type = await db.AircraftTypes.SingleAsync(t => t.JetCardName == quote.TypeName, ct);
        var listing = listingId is { } id
            ? await db.AircraftListings.SingleAsync(l => l.Id == id, ct)
            : null;
        // A used aircraft keeps its listed registration; a new one gets a fresh registration based
        // on the company's home base.
        var registration = listing?.Registration
                           ?? await NewRegistrationAsync(db, company.HomeBaseIcao, ct);
        // The cruise speed falls back to the jet-card figure and then to zero when no speed is
        // known.
        var ferryHours = AircraftMarket.Ferry(quote.DistanceNm, type.MaxCruiseKtas ?? type.JetCardCruiseKtas ?? 0, 0, 0, 0, _options).AirframeHours;
        var now = Now;
        var aircraft = new Aircraft
        {
            CompanyId = company.Id, AircraftTypeId = type.Id,
            Registration = registration, LocationIcao = quote.ToIcao,
            WearCheckedUtc = quote.DeliveryHours > 0 ? now.AddHours(quote.DeliveryHours) : now,
            YearBuilt = listing?.YearBuilt ?? now.Year,
            AirframeHours = Math.Round((listing?.AirframeHours ?? 0) + ferryHours, 1),
            Cycles = (listing?.Cycles ?? 0) + (ferryHours > 0 ? 1 : 0),
            ConditionPercent = listing?.ConditionPercent ?? 100,
            Tenure = method switch { PaymentMethod.Lease => AircraftTenure.Leased, PaymentMethod.LeaseToBuy => AircraftTenure.LeaseToBuy, _ => AircraftTenure.Owned },
            DeliveryDueUtc = quote.DeliveryHours > 0 ? now.AddHours(quote.DeliveryHours) : null,
            PaidUsd = method == PaymentMethod.Lease ? null : quote.Price,
            PaidUtc = method == PaymentMethod.Lease ? null : now
        };
        // The flag says whether this is a used aircraft from a listing rather than a new one.
        SetMaintenanceHistory(aircraft, listing is not null, now);
        db.Aircraft.Add(aircraft);
        // Removing the listing means the same aircraft cannot be bought again.
        if (listing is not null) { db.AircraftListings.Remove(listing); }

        var what = $"{type.DisplayName} {registration}";
        // Each line goes to the company's ledger at the same instant, tied to the aircraft.
        void Post(LedgerCategory category, decimal amount, string text) => db.LedgerEntries.Add(new LedgerEntry
            { CompanyId = company.Id, OccurredUtc = now, Category = category, Amount = amount, Description = text, AircraftId = aircraft.Id });
        if (method == PaymentMethod.LeaseToBuy)
        {
            // The aircraft is already in service; title moves over only after the final payment.
            db.Loans.Add(new Loan { CompanyId = company.Id, Kind = LoanKind.LeaseToBuy, Status = LoanStatus.Active,
                AircraftId = aircraft.Id, Principal = quote.Price, Balance = quote.Price,
                AnnualRatePercent = quote.LeaseToBuyRatePercent, TermMonths = leaseYears * 12,
                MonthlyPayment = quote.LeaseToBuyMonthly, FinalPayment = quote.LeaseToBuyFinal, Deposit = quote.LeaseToBuyDeposit,
                ConditionAtStart = aircraft.ConditionPercent, StartedUtc = now, NextDueUtc = now.AddMonths(1) });
            // Only the deposit is posted now; the principal and balance are both the full price
            // and are paid off through the loan.
            Post(LedgerCategory.LeaseDeposit, -quote.LeaseToBuyDeposit,
                $"Lease-to-buy deposit: {what}, {leaseYears} years at {Usd.Text(quote.LeaseToBuyMonthly)}/month, final payment {Usd.Text(quote.LeaseToBuyFinal)}");
        }
        else if (method == PaymentMethod.Lease)
        {
            // A plain lease records the aircraft's value as principal, with no balance and a zero
            // rate.
            db.Loans.Add(new Loan { CompanyId = company.Id, Kind = LoanKind.Lease, Status = LoanStatus.Active,
                AircraftId = aircraft.Id, Principal = quote.Value, AnnualRatePercent = 0,
                TermMonths = leaseYears * 12, MonthlyPayment = quote.LeaseMonthly, Deposit = quote.LeaseDeposit,
                ConditionAtStart = aircraft.ConditionPercent, StartedUtc = now, NextDueUtc = now.AddMonths(1) });
            Post(LedgerCategory.LeaseDeposit, -quote.LeaseDeposit, $"Lease deposit: {what}, {leaseYears} years at {Usd.Text(quote.LeaseMonthly)}/month");
        }
        else
        {
            Post(LedgerCategory.AircraftPurchase, -quote.Price,
                $"Bought {what}{(quote.IsNew ? " (new)" : $" from {listing!.Seller}")}");
            // The purchase is posted in full and the loan comes back in as a credit, so a
            // 2,000,000 price with a 1,500,000 loan costs 500,000 net, plus any delivery fee.
            if (method == PaymentMethod.Loan)
            {
                db.Loans.Add(new Loan { CompanyId = company.Id, Kind = LoanKind.Aircraft, Status = LoanStatus.Active,
                    AircraftId = aircraft.Id, Principal = quote.LoanAmount, Balance = quote.LoanAmount,
                    AnnualRatePercent = quote.LoanRatePercent, TermMonths = _options.LoanTermYears * 12,
                    MonthlyPayment = quote.LoanMonthlyPayment, StartedUtc = now, NextDueUtc = now.AddMonths(1) });
                Post(LedgerCategory.LoanProceeds, quote.LoanAmount, $"Aircraft loan for {what}: {_options.LoanTermYears} years at {quote.LoanRatePercent:0.##}%");
            }
        }
        if (quote.DeliveryFee > 0)
        {
            Post(LedgerCategory.AircraftDelivery, -quote.DeliveryFee, $"Ferry {what} {quote.FromIcao}→{quote.ToIcao} ({quote.DistanceNm:N0} nm)");
        }
        // Set only the first time, so an existing finance check time is kept.
        company.FinanceCheckedUtc ??= now;
        // The new aircraft is not saved yet, so this query finds nothing only when the company had
        // no aircraft before; only its first aircraft becomes active automatically.
        if (company.ActiveAircraftId is null && !await db.Aircraft.AnyAsync(ct)) { company.ActiveAircraftId = aircraft.Id; }

        // News is posted only when delivery news is enabled, its class threshold parses and the
        // type's class is at or above it.
        if (_newswire?.Options?.Deliveries is { Enabled: true } delivery
            && Enum.TryParse(delivery.FromClass, out AircraftClass bar) && type.Class >= bar)
        {
            await _newswire.PostAsync(db, NewsPost.Airport(quote.ToIcao, null, "fleet.added",
                $"{company.Name} {(method is PaymentMethod.Lease or PaymentMethod.LeaseToBuy ? "leases" : "buys")} {NewsText.WithArticle(type.DisplayName)}, " +
                $"{(aircraft.DeliveryDueUtc is null ? $"at {quote.ToIcao}" : $"delivered to {quote.ToIcao}")}",
                $"fleet.added:{aircraft.Id:N}") with { Tone = "Good", Weight = delivery.Weight }, ct);
        }
        // One save writes the aircraft, the listing removal, any loan and the news together.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Acquired {What} by {Method}: price {Price:N0}, delivery {Fee:N0} USD in {Days} days to {To}",
            what, method, quote.Price, quote.DeliveryFee, quote.DeliveryDays, quote.ToIcao);
        return [];
    }
}
