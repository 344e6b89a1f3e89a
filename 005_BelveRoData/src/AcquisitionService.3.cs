/*
 * Values a collapsed operator's aircraft lot and sells it to a buying company. BuyEstateAsync
 * checks that the deal is still approached and loads the operator, company and lot. It works out
 * the cash due from the stored book and claims the deal with a conditional update. OpenEstateAsync
 * then logs the estate and turns each listed aircraft into an owned fleet row. EstatePricesAsync
 * reads the newest stored book back as prices by registration. (EstateBook, BackToAskAsync and
 * EstateUnsoldAsync moved to AcquisitionService.Estate.cs.)
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>A regional operator buys an aircraft or a fleet.</summary>
public sealed partial class AcquisitionService : IAcquisitionService
{
    /// <summary>Opens the estate — and closes it out.</summary>
    /// <remarks>
    /// From the accepted offer the lot is the operator's, aircraft and crew, <b>now</b>,
    /// and the estate charges a small remaining balance by the month for it. There's no
    /// mount-and-roll day: the lot was always the operator's asset, and the operator
    /// simply paid to sit on it, so ownership moves and the charge <i>ends</i>. If someone
    /// else wins the lot they've paid the operator directly — the astute-archer line —
    /// and take what the pay didn't value: hours on the airframe and the engines.
    /// </remarks>
    internal static async Task<bool> OpenEstateAsync(SaveDbContext db, IDbContextFactory<WorldDbContext> worldFactory,
        Operator op, IReadOnlyList<EstateItem> lot, AcquisitionOptions o, EconomyOptions economy, FleetOptions fleetOptions, DateTime now,
        List<NewsPost> lines, CancellationToken ct)
    {
        // The aircraft are already the operator's, so the book shows the lot as the roster.
        var book = EstateBook(op, lot, economy, fleetOptions, now,
            regulars: await DealsService.RegularCountAsync(db, op.Id, ct));
        var description = $"{book.Headline} ({lot.Count} {(lot.Count == 1 ? "aircraft" : "aircraft")})";
        // When LogAsync returns false, nothing below runs: no deal price is zeroed and no aircraft
        // row changes, and the caller gets false.
        if (!await DealsService.LogAsync(db, op, OperatorDealKind.Estate, book, description, now, lines, ct))
            return false;

        // Later deals carry no charge — the estate's exposure ends here.
        foreach (var deal in await db.OperatorDeals
                     .Where(d => d.OperatorId == op.Id && d.Kind == OperatorDealKind.Estate && d.PriceUsd == null)
                     .ToListAsync(ct))
            deal.PriceUsd = 0m;
        // This first save stores the logged deal and the zeroed prices before the aircraft rows
        // are touched.
        await db.SaveChangesAsync(ct);

        // The accepted book held the asking costs. Store the estate's own computed
        // price per aircraft, so the fleet shows what each one now carries.
        var computed = lot.Select(i =>
        {
            // Values come out in lot order, so computed[i], names[i] and lot[i] describe the same
            // aircraft. Every aircraft is valued at the fleet's rental condition rather than a
            // condition of its own.
            return FleetService.ValueOf(i.Type, i.Craft.YearBuilt, i.Craft.AirframeHours, fleetOptions.RentalAircraftCondition, economy, fleetOptions,
                now, default);
        }).ToList();
        // Only rows of this operator whose registration is in the lot are loaded and changed; the
        // operator's other aircraft stay as they are.
        var names = lot.Select(i => i.Craft.Registration).ToList();
        foreach (var a in await db.OperatorAircraft
                     .Where(a => a.OperatorId == op.Id && names.Contains(a.Registration)).ToListAsync(ct))
        {
            // IndexOf returns the first match, so if two lot items share a registration, both rows
            // take the first item's data.
            var i = names.IndexOf(a.Registration);
            var c = lot[i];
            a.TypeName = c.Type.JetCardName;
            // An empty LocationIcao falls back to the operator's home airport, the same rule
            // EstateBook uses for its rows.
            a.HomeBaseIcao = c.Craft.LocationIcao.Length > 0 ? c.Craft.LocationIcao : op.HomeIcao;
            a.Owned = true;                        // the operator bought it outright
            a.MonthlyCharge = (decimal)o.EstateMonthlyChargePerAircraft;
            a.Source = "Estate";
            a.Condition = fleetOptions.RentalAircraftCondition;
            // The stored value is the freshly computed one, not the item's Price that the book
            // rows carry.
            a.Value = computed.Count > i ? computed[i] : c.Price;
            a.Seats = c.Type.DefaultSeats;
            a.RangeNm = (int)c.Type.RangeNm;
            // The fleet's numbers, not the aircraft type's — see FleetService.ActualHoursPerYear.
            a.HoursPerYear = FleetService.ActualHoursPerYear(fleetOptions);
            // What the operator staffed the disposal with; what they didn't have, they
            // bought — first in the deal's payment, which owes for it and settles later.
            a.Captains = c.Captains;
            a.FirstOfficers = c.FirstOfficers;
        }
        // This second save stores the owned aircraft before ferries are appointed from them.
        await db.SaveChangesAsync(ct);

        // Fit each hub destination to an aircraft and start its service — the operator
        // repositions it then, one leg a week (see the ferry in RunMonthAsync).
        await AppointFerriesAsync(db, op, now, lines, ct);
        return true;
    }

    /// <summary>The asking prices of an estate, by registration — the aircraft it owns.</summary>
    /// <remarks>
    /// Each estate deal carries the whole lot and its asking prices (the desk bank's
    /// haircut applied), even after the fleet moves to the operator. The fleet reads
    /// these asking prices instead of charging the value up again — the depreciated
    /// book shouldn't be marked back up just because an operator paid for it.
    /// </remarks>
    internal static async Task<Dictionary<string, decimal>> EstatePricesAsync(SaveDbContext db, Guid operatorId, CancellationToken ct)
    {
        // Only the filter named Company is lifted, so the deal is found whichever company it
        // belongs to. Among estate deals that have a book, the newest by ApproachedUtc wins.
        var raw = await db.OperatorDeals.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(d => d.OperatorId == operatorId && d.Kind == OperatorDealKind.Estate && d.BookJson != null)
            .OrderByDescending(d => d.ApproachedUtc).Select(d => d.BookJson).FirstOrDefaultAsync(ct);
        // Returns an empty dictionary when no book exists or the JSON reads as null. ToDictionary
        // throws if the book's fleet repeats a registration.
        return raw == null
            ? []
            : (JsonSerializer.Deserialize<AcquisitionBook>(raw)?.Fleet ?? [])
            .ToDictionary(a => a.Registration, a => a.Value);
    }

    /// <summary>
    /// Buys the estate for the accepting company, either outright or by deposit, and returns the
    /// outcome with the messages to show.
    /// </summary>
    private async Task<AcquisitionResult> BuyEstateAsync(
        SaveDbContext db, OperatorDeal deal, bool financed, DateTime now, CancellationToken ct)
    {
        // A concurrent accept already resolved this prospect — or already opened the
        // estate — and won the race. Running twice would open the same lot twice.
        if (deal.Status != OperatorDealStatus.Approached)
            return new(AcquisitionOutcome.Failed, "The operator's estate is already sold to someone else.");
        var op = await DealsService.OwnerAsync(db, deal.OperatorId, ct);
        var company = await DealsService.CompanyAsync(db, op, ct);
        var lot = await EstateLotAsync(db, op);
        if (lot == null)
            return new(AcquisitionOutcome.Failed, "The estate could not be loaded — try again.");

        var check = AcquisitionBook.CheckFrom(deal.BookJson);
        // Financed, with _books.DownPaymentPercent at 20 and a FullPrice of 5,000,000, the amount due
        // is 1,000,000; paid outright, it is the full 5,000,000.
        var down = financed ? (decimal)_books.DownPaymentPercent / 100m * check.FullPrice : check.FullPrice;
        // The amount due is checked against the operator's cash, op.Cash.
        if (op.Cash < down)
            return new(AcquisitionOutcome.Failed, $"{op.Airline} doesn't have enough cash for the estate — is the full price wired in?");

        // The update matches only while Status is still Approached, so when two accepts race, only
        // one of them changes the row; the other changes none and fails here. It writes straight to
        // the database and does not refresh the tracked deal object. PriceUsd and DepositUsd both
        // take the amount due, and ClosesUtc becomes now plus _books.CiviliansOfferExpiryDays.
        if (await db.OperatorDeals
            .Where(d => d.Id == deal.Id && d.Status == OperatorDealStatus.Approached)
            .ExecuteUpdateAsync(s => s
                .SetProperty(d => d.Status, OperatorDealStatus.Open)
                .SetProperty(d => d.PriceUsd, down)
                .SetProperty(d => d.DepositUsd, down)
                .SetProperty(d => d.Financed, financed)
                .SetProperty(d => d.ClosesUtc, now.AddDays(_books.CiviliansOfferExpiryDays))
                .SetProperty(d => d.EndedUtc, now), ct) == 0)
            return new(AcquisitionOutcome.Failed, "The operator's estate is already sold to someone else.");
        var lines = new List<NewsPost>();
        if (!await OpenEstateAsync(db, worlds, op, lot, acquisition, economy, fleet, now, lines, ct))
            return new(AcquisitionOutcome.Failed, "The operations book rejected the estate — try again.");
        // The credit is saved together with the estate's open.
        company.Credit(down);
        await db.SaveChangesAsync(ct);       // the estate's open before any buyer sees it

        // Publish the board and the hiring telegrams after the open — the mapped
        // aircraft must not be listed, nor the crew announced, before it's opened.
        await TendersService.PublishAsync(db);
        await DealsService.HiringAnnouncesAsync(null, op.Id, lines, ct);

        var account = company.TakeCash(down);
        await PublishAsync(lines, ct);
        var deposit = financed
            ? $"{company.Name} deposited {AcquisitionBook.MoneyFormat(down)} of the {AcquisitionBook.MoneyFormat(check.FullPrice)} estate"
            : $"{company.Name} funded the estate outright for {AcquisitionBook.MoneyFormat(down)}";
        // The wording switches between singular and plural on the lot count; the cash and staff
        // figures in the note come from the operator.
        var message = $"{deposit}. {lot.Count} {(lot.Count == 1 ? "aircraft from the estate is" : "aircraft from the estate are")} in service now — {op.Airline} is in the charter business.";
        var note = $"You've won the estate — {op.Name}, with {lot.Count} {(lot.Count == 1 ? "aircraft" : "aircraft")}, {F0(op.Cash)} in cash and {op.Staff} staff, is yours. Work it — its brokers carry tenders from its pool and its owners bring you contracts — and build it into a company.";
        if (financed)
            note += $" The seller holds a {AcquisitionBook.MoneyFormat(deal.PriceUsd!.Value)} loan from the deposit; several sellers line up like debenture holders, and a default hands the estate back — and the loans.";
        return new(AcquisitionOutcome.Accepted, message, note);
    }
}
