/*
 * Decides whether a delivered flight's client books the flight back and, if so, builds that return
 * as a new open trip. Book filters out trips that can't lead to a return and resolves the
 * departure time. A date the client already named is used directly; otherwise the chance in
 * ReturnLaterOptions is rolled and a time is picked within its StayDays window. Make then reprices
 * the reversed leg at the new date, using the payout clause the client first flew under. It also
 * carries over the client, the mood figures and any event link, and ties the new trip to the
 * delivered one.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Charters;

/// <summary>
/// Books, at the client's request, the leg a delivered flight sets up: back to where he flew here from,
/// sometime over the days ahead — very often never.
/// </summary>
public static class ReturnLater
{
    /// <summary>Null when none is booked.</summary>
    public static Trip? Book(
        Trip delivered,
        Domain.Client client,
        DateTime nowUtc,
        ClassProfile profile,
        CharterOptions options,
        EconomyOptions economy,
        Random random,
        string? country = null,
        double? longitude = null,
        IReadOnlySet<DateOnly>? holidays = null,
        IReadOnlySet<int>? destinationSeason = null,
        IReadOnlyList<double>? legsNm = null)
    {
        // The percent and stay window are read only on the path without a named return date; the
        // exclusions below apply to both paths.
        var r = options.ReturnLater;
        if (delivered.IsFreelance || delivered.IsPremium || delivered.EmptyLegOfferId != null || Itinerary.IsMultiLeg(delivered))
            return null; // a broker's customer, an empty leg, or one leg of a longer itinerary goes nowhere
        // Late deliveries still qualify, so only the DirectToPlayer and OfferedToCompanyId choices
        // in Make tell them apart.
        if (delivered.Outcome is not (TripOutcome.Delivered or TripOutcome.DeliveredLate)) return null;

        // a return date he already named wins, but never sooner than the board can still show it
        var call = delivered.ClientReturnUtc;
        if (call != null)
        {
            // The extra hour plus rounding up keeps ExpiresUtc (departure minus the expiry hours)
            // after now. With 24 expiry hours at 10:07, earliest is 11:07 tomorrow, rounded up to
            // 11:15, so the trip expires at 11:15 today.
            var earliest = TimeRounding.Up(nowUtc.AddHours(options.ExpiryBeforeDepartureHours + 1), TimeRounding.Quarter);
            // A named date skips the Percent roll, the home check and the snowbird check entirely.
            return Make(delivered, client, nowUtc,
                        call.Value > earliest ? call.Value : earliest,
                        profile, options, economy, country,
                        delivered.EventId != null ? DateTie.Event : DateTie.ClientReturn, legsNm);
        }

        // StayDays must hold exactly two values; any other length, or a zero or negative Percent,
        // means no return.
        if (r.Percent <= 0 || r.StayDays is not [var fromDays, var toDays]) return null;

        if (delivered.DestinationIcao == client.HomeIcao) return null; // an owner flying himself home is an owner, not a customer with another trip

        // a second home of his in season is where he stays, not flies — read before the percent is drawn
        bool snowbirdAtHome = destinationSeason is { Count: > 0 and < 12 }
                              && WorldRhythm.IsSnowbird(client.Id, options.Rhythm)
                              && client.Profile.SecondHomes.Any(h => h.Icao == delivered.DestinationIcao)
                              && WorldRhythm.PhaseOf(destinationSeason, nowUtc.Month, options.Rhythm.Seasons.SnowbirdOpeningMonths)
                                     is not SeasonPhase.Off;
        // A destination season of 0 or 12 months never counts here, because the Count pattern
        // demands 1 to 11.
        if (snowbirdAtHome) return null;

        // With Percent 30, only draws below 30 of the 0 to 100 range book a return, so about three
        // trips in ten.
        if (random.NextDouble() * 100 >= r.Percent) return null;

        // When no longitude is given, or PickDeparture yields null, the time falls back to a
        // uniform draw inside the window. With StayDays [2, 5] and a draw of 0.5, that is now plus
        // 3.5 days, then rounded up to the quarter.
        var departs = TimeRounding.Up((longitude == null
                ? null
                : WorldRhythm.PickDeparture(nowUtc.AddDays(fromDays), nowUtc.AddDays(toDays),
                    longitude.Value, country, WorldRhythm.DepartureKindOf(delivered.Type, true),
                    options.Rhythm, random, holidays))
            ?? nowUtc.AddDays(fromDays + random.NextDouble() * (toDays - fromDays)), TimeRounding.Quarter);
        return Make(delivered, client, nowUtc, departs, profile, options, economy, country, DateTie.ClientReturn, legsNm);
    }

    /// <summary>
    /// Builds the reversed trip. Pricing is a pipeline of CharterPricing steps, each taking the
    /// previous quote.
    /// </summary>
    static Trip Make(Trip delivered, Domain.Client client, DateTime nowUtc, DateTime departs,
        ClassProfile profile, CharterOptions options, EconomyOptions economy, string? country,
        DateTie tie, IReadOnlyList<double>? legsNm)
    {
        // his remainder follows the clause he flew in under, not today's
        var held = Clients.ClientLife.PayoutBeforeTheCall(delivered);
        // The quote is taken at the new departure time, so peak surcharges follow the return date,
        // not the outbound one.
        var quote = CharterPricing.WithPayout(CharterPricing.Quote(delivered.MinClass, delivered.DistanceNm,
            profile, departs, economy, country, delivered.Pax), held, economy);

        // he asked for the same stops going back, so he pays for them going back
        var restocked = delivered.PlannedFuelStopCount;
        if (restocked > 0)
            quote = CharterPricing.WithLongestLeg(quote, CharterPricing.LegsOf(delivered, legsNm), profile, economy);
        // The longest-leg and fuel-stop adjustments both run only when the outbound planned at
        // least one fuel stop.
        if (restocked > 0)
            quote = CharterPricing.WithFuelStops(quote, delivered.MinClass, restocked, delivered.RestStops,
                                                      options.LongHaul, economy);
        // When WithCrewOn returns null, the quote is kept as it stands, so a return is always
        // produced here.
        quote = CharterPricing.WithCrewOn(quote, delivered.MinClass, CharterPricing.LegsOf(delivered, legsNm),
                                               profile, options.LongHaul.AugmentedCrew, economy) ?? quote;
        var back = new Trip
        {
            Type = delivered.Type,
            Status = TripStatus.Open,
            OriginIcao = delivered.DestinationIcao,
            DestinationIcao = delivered.OriginIcao,
            Pax = delivered.Pax,
            DepartureWindowStartUtc = departs,
            DepartureWindowEndUtc = departs.AddHours(options.DepartureWindowHours),
            ExpiresUtc = departs.AddHours(-options.ExpiryBeforeDepartureHours),
            PostedUtc = nowUtc,
            RegionId = delivered.RegionId,
            MinClass = delivered.MinClass,
            DistanceNm = delivered.DistanceNm,
            EstimatedBlockHours = quote.EstimatedBlockHours,
            HourlyRate = quote.HourlyRate,
            BaseAmount = quote.BaseAmount,
            Fees = quote.Fees,
            PeakSurcharge = quote.PeakSurcharge,
            PeakName = quote.PeakName,
            LongRangeSurcharge = quote.LongRangeSurcharge,
            Price = quote.Total,
            UpgradeBonusPercentPerClass = delivered.UpgradeBonusPercentPerClass,
        };
        // The posted stop list is reversed so the return flies the stops backwards: "A;B;C"
        // becomes "C;B;A".
        back.PlannedFuelStops = restocked > 0 ? string.Join(';', Enumerable.Reverse(delivered.PostedFuelStops.Split(';'))) : null;
        back.RestStops = quote.RestStops;
        back.FuelStopAmount = quote.FuelStopAmount;
        back.AugmentedCrewAmount = quote.AugmentedCrewAmount;
        back.PayoutPercent = held;

        back.DemandPercent = delivered.DemandPercent; // his mood is the mood he's in
        back.MarketPercent = delivered.MarketPercent;

        // the same person, the same story, calling for the leg back
        back.ClientId = client.Id;
        back.ClientName = delivered.ClientName;
        back.ClientCompany = delivered.ClientCompany;
        back.ClientGroup = delivered.ClientGroup;
        back.SoftRequirements = delivered.SoftRequirements;
        back.IsWorkingFlight = delivered.IsWorkingFlight;
        back.WifiCoveredPercent = delivered.WifiCoveredPercent;
        // DirectToPlayer and OfferedToCompanyId share one test, so a late delivery without a
        // reason leaves both off.
        back.DirectToPlayer = delivered.Outcome == TripOutcome.Delivered && !TripRules.LateWithoutReason(delivered);

        // ReturnOfTripId links the new trip to the delivered one.
        back.ReturnOfTripId = delivered.Id;
        back.DatedBy = tie;
        // The event fields carry over only when the date came from the event, so a stay-window
        // return has no event.
        back.EventId = tie == DateTie.Event ? delivered.EventId : null;
        back.EventName = tie == DateTie.Event ? delivered.EventName : null;
        back.EventTier = tie == DateTie.Event ? delivered.EventTier : null;

        back.OfferedToCompanyId = delivered.Outcome == TripOutcome.Delivered && !TripRules.LateWithoutReason(delivered) // the happy path
                                  ? delivered.CompanyId : null;
        return back;
    }
}

/// <summary>
/// Whether a delivered flight's client asks for the leg back to where he flew from, and days
/// afterward — often never.
/// </summary>
public sealed class ReturnLaterOptions
{
    /// <summary>Chance percent that a delivered flight's client books the leg back.</summary>
    public double Percent { get; set; }
    /// <summary>[from, to] days after the delivery the return leg may open.</summary>
    public double[] StayDays { get; set; } = [];
}
