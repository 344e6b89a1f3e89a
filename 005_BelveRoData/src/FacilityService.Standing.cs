/*
 * Works out, for one airport's fuel board, what based operators pay each facility, what share of
 * customers each board place draws, and what scores and visits those places carry. It also quotes
 * and rents hangars for an aircraft. Board data arrives as a FuelQuote whose Prices list the
 * places: owned places bring their own effective scores and ramp-in, and the others get tier
 * scores. When operations are on, Standing computes shares twice, first to derive visits that
 * stretch the owned scores and then again from the stretched scores. Switches in Options decide
 * which of these parts run at all.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>
/// Runs the company's fixed base: based operators, shares, scores, service offerings and hangar rents.
/// Based operators are <see cref="Operator"/>s carrying a BaseFboId; <see cref="BasedAsync"/> reads them
/// from the save, and every service method that touches the save opens its own <see cref="SaveDbContext"/> via
/// the context factory so the service is safe under concurrent use.
/// </summary>
public sealed partial class FacilityService : IFacilityService
{
    /// <summary>The operators based on this airport, keyed by FBO id: collective daily payment and the
    /// individual operators with their monthly payment (rounded). Empty when basing is off or nobody is based here.</summary>
    private async Task<IReadOnlyDictionary<string, (decimal PaymentDaily, IReadOnlyList<BasedOperatorView> Operators)>> BasedAsync(
        FuelQuote quote, CancellationToken ct)
    {
        var result = new Dictionary<string, (decimal, IReadOnlyList<BasedOperatorView>)>();
        // With basing off, callers get an empty dictionary rather than null.
        if (!Basing.Enabled) return result;

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Fleet is included only because its count feeds the view, and folded operators or those
        // without a base FBO never reach the grouping.
        var based = await db.Operators.AsNoTracking().Include(o => o.Fleet)
                            .Where(o => o.HomeIcao == quote.AirportIcao && o.BaseFboId != null && o.FoldedUtc == null)
                            .ToListAsync(ct);
        // The null-forgiving key is sound because the query above already excluded a null
        // BaseFboId.
        foreach (var atFbo in based.GroupBy(o => o.BaseFboId!))
        {
            // An operator based at an FBO that is missing from this board contributes nothing to
            // any entry.
            var price = quote.Prices.FirstOrDefault(p => p.Fbo.Id == atFbo.Key);
            if (price is null) continue; // the FBO isn't on this board
            var fbo = new BasingFbo(price.Fbo.Id, price.Fbo.Name, price.Fbo.Tier, price.JetA, FboOfferingRules.NpcScores(price.Fbo.Id, price.Fbo.Tier, Offer));
            // Ordinal name order keeps the operator list stable, and every payment is priced as if
            // the operator used the Standard style.
            var paying = atFbo.OrderBy(o => o.Name, StringComparer.Ordinal)
                             .Select(o => (Op: o, PaymentDaily: FboBasing.DailyPayment(NeedOf(o, _economy, OperatorStyle.Standard), fbo,
                                 quote.CostBasis, quote.Setup.Tier, _options, Basing)))
                             .ToList();
            // The daily total stays unrounded, while each monthly figure is daily × 365 / 12
            // rounded away from zero, so 100 a day gives 3041.67 and shows as 3042.
            result[atFbo.Key] = (paying.Sum(x => x.PaymentDaily),
                paying.Select(x => new BasedOperatorView(x.Op.Name, x.Op.Fleet.Count,
                          Math.Round(x.PaymentDaily * 365m / 12m, 0, MidpointRounding.AwayFromZero), x.Op.BasedUtc)).ToList());
        }

        return result;
    }

    /// <summary>Shares, scores and visits at this airport. With operations off the scores are left as they are
    /// and no visits are worked out.</summary>
    private (IReadOnlyDictionary<string, double> Shares, IReadOnlyDictionary<string, FboScores> Scores, IReadOnlyDictionary<string, double> Visits) Standing(
        FuelQuote quote, IReadOnlyList<OwnedFbo> owned, double visitsFactor)
    {
        // This dictionary is mutable on purpose, because the loop below overwrites owned entries
        // with stretched scores.
        var scores = ScoresAt(quote, owned);
        var sharesNow = Shares(quote, owned, scores);
        var visits = new Dictionary<string, double>();
        // With operations off, the first-pass shares are returned and the visits dictionary stays
        // empty.
        if (!Busy) return (sharesNow, scores, visits);
        // This counts distinct FBO ids rather than price rows, so three prices from two FBOs give
        // 2.
        int siblings = quote.Prices.Select(p => p.Fbo.Id).Distinct().Count();

        foreach (var o in owned)
        {
            var price = quote.Prices.FirstOrDefault(p => p.Fbo.Id == o.FboId);
            // An owned FBO that isn't on this board gets neither visits nor stretched scores.
            if (price is null || !scores.ContainsKey(o.FboId)) continue;
            // Load is driven by the first-pass share, which defaults to 0 when the place has none.
            visits[o.FboId] = FboOfferingRules.Load(sharesNow.GetValueOrDefault(o.FboId), visitsFactor, siblings,
                FboOfferingRules.InService(o, price.Fbo.Tier, Now, Offer), Offer);
            // The stretched scores replace the entry in place, and that replacement is the change
            // the second Shares pass sees.
            scores[o.FboId] = FboOfferingRules.Stretched(scores[o.FboId], visits[o.FboId], Ops);
        }

        // Visits stay as derived from the first pass, while the returned shares come from the
        // stretched scores.
        return (Shares(quote, owned, scores), scores, visits);
    }

    /// <summary>Each board place's share of the customers, ramp-in and attraction included, in the board's order.</summary>
    private IReadOnlyDictionary<string, double> Shares(FuelQuote quote, IReadOnlyList<OwnedFbo> owned, IReadOnlyDictionary<string, FboScores> scores) =>
        FboEconomics.Shares(quote.Prices.Select(p =>
        {
            // A place nobody owns gets a neutral ramp of 1. Its scores lookup below always
            // succeeds because ScoresAt keys every FBO id on the board.
            var o = owned.FirstOrDefault(o => o.FboId == p.Fbo.Id);
            double ramp = o is null ? 1d : FboEconomics.Ramp(o.OpenedNew, o.AcquiredUtc, Now, _options);
            // off: every customer is a customer, full stop (the world as it was).
            return new FboStanding(p.Fbo.Id, p.JetA, ramp * (On ? FboOfferingRules.AttractionFactor(scores[p.Fbo.Id], Offer) : 1d));
        }).ToList(), _options);

    /// <summary>The service mix switches.</summary>
    private FboOfferingOptions Offer => _options.Offerings;
    /// <summary>
    /// Busy needs both this switch and the operations switch, so operations alone change nothing.
    /// </summary>
    private bool On => FboOfferingRules.On(Offer);
    private FboOperationsOptions Ops => _options.Operations;
    private bool Busy => On && Ops.Enabled;

    /// <summary>The region-wide visit factor, neutral when the switch or the pull are off.</summary>
    private async Task<double> VisitsFactorAsync(string icao, CancellationToken ct) =>
        _pull is not null && On
            ? await _pull.VisitsFactorAsync(icao, ct)
            : 1d;

    /// <summary>Each board place's scores: an owned place's effective scores, otherwise the stand-in scores for
    /// its tier.</summary>
    private Dictionary<string, FboScores> ScoresAt(FuelQuote quote, IReadOnlyList<OwnedFbo> owned) =>
        quote.Prices.GroupBy(p => p.Fbo.Id).Select(g => g.First()).ToDictionary(p => p.Fbo.Id,
            p =>
            {
                // Duplicate price rows for one FBO are collapsed to the first before this runs, so
                // each id gets exactly one scores entry.
                var o = owned.FirstOrDefault(o => o.FboId == p.Fbo.Id);
                return o is null ? FboOfferingRules.NpcScores(p.Fbo.Id, p.Fbo.Tier, Offer) : EffectiveScores(o, p.Fbo.Tier);
            });

    /// <summary>What the operator offers.</summary>
    private FboOfferings OfferingsOf(OwnedFbo o, FboTier tier) =>
        FboOfferingRules.Offered(o, tier, Offer);

    /// <summary>What it came with.</summary>
    private FboOfferings CameWith(OwnedFbo o, FboTier tier) =>
        FboOfferingRules.CameWith(o, tier, Offer);

    /// <summary>The stand's scores now, ramp-in months included.</summary>
    private FboScores EffectiveScores(OwnedFbo o, FboTier tier) =>
        FboOfferingRules.ScoresNow(o, tier, Now, _options.NewFboRampMonths, Offer);

    /// <summary>Writes an offering set onto the owned FBO and marks it as set.</summary>
    private static void Apply(OwnedFbo o, FboOfferings f)
    {
        // The flag is set together with all nine offering fields, so a partly applied set is never
        // marked.
        o.OfferingsSet = true;
        o.Lounge = f.Lounge;
        o.ConferenceRoom = f.ConferenceRoom;
        o.Concierge = f.Concierge;
        o.CrewLounge = f.CrewLounge;
        o.CrewCars = f.CrewCars;
        o.LineCrew = f.LineCrew;
        o.CsrHours = f.CsrHours;
        o.Upkeep = f.Upkeep;
        o.Customs = f.Customs;
    }

    /// <summary>Settles the second owners owed at <paramref name="now"/>. Returns the number settled.</summary>
    public static async Task<int> ResolveSecondOwnersAsync(SaveDbContext db, DateTime now,
        ILogger logger, CancellationToken ct = default) =>
        await RefundDuplicateOwnersAsync(db, ct, now, logger);

    /// <summary>
    /// This only adds the entry to the context. Nothing is written until the caller saves that same
    /// context.
    /// </summary>
    private static void Book(SaveDbContext db, Guid companyId, LedgerCategory category, decimal amount,
        string text, DateTime when, Guid? aircraftId = null) =>
        db.LedgerEntries.Add(new LedgerEntry { CompanyId = companyId, OccurredUtc = when, Category = category,
            Amount = amount, Description = text, AircraftId = aircraftId });

    /// <summary>The hangar quotes for an aircraft at one airport, one per FBO on the board, owned FBOs first and
    /// then by monthly rate. The term is zero while hangar nights are off.</summary>
    public async Task<IReadOnlyList<HangarQuote>> HangarQuotesAsync(Guid aircraftId, string icao, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var aircraft = await db.Aircraft.AsNoTracking().Include(x => x.Type)
            .SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        // A null code becomes empty, which the length check then refuses.
        icao = (icao ?? "").Trim().ToUpperInvariant();
        // A missing aircraft or a code shorter than three characters yields an empty list, not an
        // error.
        if (aircraft is null || icao.Length < 3) return [];

        var quote = await _fuel.QuoteAsync(icao, ct);
        var result = new List<HangarQuote>();
        foreach (var price in quote.Prices)
        {
            // The quote already fetched is passed along, and the fourth returned value is
            // discarded.
            var (penalized, term, note, _) = await FboDeals.HangarRatesAsync(db, _fuel, _economy, _options, aircraft, icao, price.Fbo.Id, Now, ct, quote);
            // The penalized rate is still reported while hangar nights are off; only the term is
            // zeroed.
            result.Add(new HangarQuote(price.Fbo.Id, note, penalized, _options.HangarNights.Enabled ? term : 0m, quote.IsOwned(price.Fbo.Id)));
        }

        // Owned FBOs sort first (key 0 before 1), then the rest follow in ascending monthly rate.
        return (result.OrderBy(q => q.Own ? 0 : 1).ThenBy(q => q.Monthly)).ToList();
    }

    /// <summary>Rents a hangar for an aircraft where it is parked: at the FBO it's parked at when it sits at its
    /// location, otherwise without one. Refuses while the aircraft is missing or in flight.</summary>
    public async Task<IReadOnlyList<string>> RentHangarAsync(Guid aircraftId, CancellationToken ct = default)
    {
        string icao;
        string? fboId;
        // The context is disposed at the end of this block, before RentHangarAtAsync runs, so the
        // rental does not share it.
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            var aircraft = await db.Aircraft.AsNoTracking().SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
            if (aircraft is null) return ["That aircraft isn't in the fleet."];
            if (aircraft.InFlightSinceUtc is not null)
                return ["It's flying: rent a hangar where it parks."];
            icao = aircraft.LocationIcao;
            // The parked FBO counts only when the parked airport matches the current location, so
            // an aircraft parked at one field but located at another rents with no FBO.
            fboId = aircraft.ParkedAtIcao == aircraft.LocationIcao ? aircraft.ParkedFboId : null; // right at the spot, else curbside
        }

        // The location and FBO read above are passed on as they stood when the context was open.
        return await RentHangarAtAsync(aircraftId, icao, fboId, ct);
    }
}
