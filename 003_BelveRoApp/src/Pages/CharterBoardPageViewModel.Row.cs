/*
 * Turns one trip offer into a charter-board row, given the player's fit, the clock, any clash text
 * and optional pricing and context. Two fact lists are gathered. Priced facts explain how the
 * amount is built and also form the one-line summary. Situational facts cover weather, clash,
 * stops, first-call status and similar, with a dated fact moved to the front. Timing text comes
 * from a future ready time when there is one, otherwise from the arrive-by deadline. A banner is
 * built from the same conditions in a fixed order, a single tag is picked by priority, and chips
 * and short texts are filled in. Nothing is kept between calls.
 */
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Domain;
using BelveRo.Core.Charters;
using BelveRo.Core.Trips;
using BelveRo.Core.Reputation;
using BelveRo.Core.Events;
using BelveRo.Core.Clients;
using BelveRo.Core.Pilot;
using BelveRo.Core.Cabin;
using BelveRo.Core.Economy;
using BelveRo.Core.Market;
using BelveRo.Data.Views;
using Trip = BelveRo.Core.Domain.Trip;
using ClientUnit = BelveRo.Core.Domain.Client;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// <summary>
    /// The row for one offer: its facts, its banner and its chips, every figure
    /// computed here so no number is the view's to format.
    /// </summary>
    internal static CharterRow ToRow(Trip j, CharterFit fit, DateTime now, string? clash,
        TripMotive? motive = null, IReadOnlyDictionary<string, string>? names = null,
        RowPricing? pricing = null, int tripsFlown = 0, SimModel? sim = null,
        double maxWaitHours = 0, string? simName = null, bool cabinOn = false,
        LuggageVerdict? bags = null, IReadOnlyList<LegTimesRow>? legs = null,
        UpgradeLoyaltyOptions? upgrade = null)
    {
        // 100% is normal demand. A region's shortage sits below it, its surge above it.
        const decimal NormalDemand = 100m;
        // The leg-time cells decide two things later: which wording the stop facts use, and
        // whether the row gets a departs chip at all.
        var times = LegTimesTable.Cells(legs, now);
        // The company, when present, is appended after a comma. The result is reused both in the
        // headline and as the row's client field.
        var client = j.ClientCompany is null ? j.ClientName : $"{j.ClientName}, {j.ClientCompany}";

        // The hours the client is billed for, at the options the charter was priced with.
        var billed = pricing is null ? j.EstimatedBlockHours : AircraftPricing.BilledHours(j, pricing.Options);
        // The positive-rate check keeps the division below from dividing by zero, and this result
        // replaces the pricing-derived hours. For example, a base of 12,400 with 1,600 of relief
        // crew at 4,000 an hour gives 10,800 / 4,000 = 2.7 h.
        if (j.PlannedFuelStopCount > 0 && j.HourlyRate > 0m)
        {
            // With fuel stops in the price, the hours are read back from it:
            // the base less the relief crew, over the rate.
            billed = (double)Math.Round((j.BaseAmount - j.AugmentedCrewAmount) / j.HourlyRate, 1);
        }

        // Priced facts, in display order. Their values are joined later into the one-line summary
        // in this same order.
        var facts = new List<Fact>();

        // A trip with no hourly rate gets neither the billed line nor the minimum line.
        if (j.HourlyRate > 0m)
        {
            // The billed hours are shown to one decimal, matching the rounding applied when they
            // are read back from the price.
            facts.Add(new Fact("Billed", $"{billed:0.0} h × {Usd(j.HourlyRate)}/h + {Usd(j.Fees)} fees"));

            // The 0.05 margin ignores one-decimal rounding, so only a real per-leg floor shows.
            // Block 1.3 h billed at 2.0 h shows this line; block 1.98 h billed at 2.0 h does not.
            if (pricing is not null && billed > j.EstimatedBlockHours + 0.05)
            {
                facts.Add(new Fact("Minimum",
                    $"at least {pricing.Options.MinBilledHoursPerLeg:0.#} h a leg (about {j.EstimatedBlockHours:0.0} h block)"));
            }
        }

        // The party: how many bodies against how many that class usually seats.
        if (pricing is not null && pricing.Profiles.TryGetValue(j.MinClass, out var profile))
        {
            // The factor compares the party size with what the minimum class usually seats, using
            // the charter's pricing options.
            var paxFactor = AircraftPricing.PassengerFactor(j.Pax, profile.MaxPax, pricing.Options);
            // A factor of 1.0 or less adds nothing, so no party line is shown.
            if (paxFactor > 1.0)
            {
                // The extra is the crew-less base minus that base divided back by the factor,
                // rounded to whole dollars away from zero. For example, 10,800 at a factor of 1.2
                // gives 10,800 − 9,000 = +1,800.
                facts.Add(new Fact("Party",
                    $"+{Usd(j.BaseAmount - j.AugmentedCrewAmount - Math.Round((j.BaseAmount - j.AugmentedCrewAmount) / (decimal)paxFactor, 0, MidpointRounding.AwayFromZero))} for a party of {j.Pax} " +
                    $"({ClassProfiles.WithArticle(j.MinClass)} usually seats {profile.MaxPax})"));
            }
        }

        // Premium trips are skipped here because their own premium line states the multiplier.
        // Above 100% reads as Good, below as Warn.
        if (!j.IsPremium && j.PayoutPercent != 100m)
        {
            facts.Add(new Fact("Rate",
                $"client pays {j.PayoutPercent:0}% of the class rate",
                Tone: j.PayoutPercent > 100m ? "Good" : "Warn"));
        }

        var aircraft = pricing?.Jet;
        // A non-null aircraft implies pricing is non-null, which is why the null-forgiving
        // operator is used. A factor of exactly 1.0 adds no line.
        if (aircraft is not null && pricing!.JetFactor != 1.0 && AircraftPricing.AppliesTo(j, aircraft))
        {
            facts.Add(new Fact("Your aircraft",
                $"priced for your {aircraft.Icao}: {pricing.JetFactor:0.00}× the class rate"));
        }

        if (j.PeakSurcharge > 0m)
        {
            facts.Add(new Fact("Peak", $"{j.PeakName} peak +{Usd(j.PeakSurcharge)}", Tone: "Good"));
        }
        if (j.LongRangeSurcharge > 0m)
        {
            facts.Add(new Fact("Distance", "long flight +" + Usd(j.LongRangeSurcharge), Tone: "Good"));
        }

        // For example, one stop, not each way, with two rest nights reads: "1 stop +amount: each
        // stop's fees and half an hour, and 2 nights at a rest stop".
        var fuelStops = j.PlannedFuelStopCount;
        if (fuelStops > 0)
        {
            facts.Add(new Fact("Fuel stop",
                $"{(fuelStops == 1 ? "1 stop" : $"{fuelStops} stops")}{(Itinerary.StopsEachWay(j) ? " each way" : "")} +{Usd(j.FuelStopAmount)}: each stop's fees and half an hour" +
                (j.RestStops > 0 ? ", and " + (j.RestStops == 1 ? "a night" : $"{j.RestStops} nights") + " at a rest stop" : "") +
                (Itinerary.StopsEachWay(j) ? ", each way" : ""),
                Tone: "Good"));
        }

        // Relief crew is part of the price, so it is shown as what it is.
        if (j.AugmentedCrewAmount > 0m)
        {
            // The third argument is the fact's detail text; the price line itself shows only the
            // amount.
            facts.Add(new Fact("Augmented crew", "+" + Usd(j.AugmentedCrewAmount),
                "relief pilots' days and nights", Tone: "Good"));
        }

        // A charter that lands at a big event pays the field's handling fee on top.
        if (j.EventFees > 0m)
        {
            // When the event is not named, the text falls back to "a big event".
            facts.Add(new Fact("Event fees",
                "+" + Usd(j.EventFees) + " ramp and handling during " + (j.EventFeesFor ?? "a big event")));
        }

        // Days the client holds the airframe after the flight.
        if (j.StandbyDays > 0)
        {
            // The day count picks singular or plural, so 1 reads "standby day" and 3 reads
            // "standby days".
            facts.Add(new Fact("Standby",
                $"{j.StandbyDays} standby day{(j.StandbyDays == 1 ? "" : "s")} +{Usd(j.StandbyAmount)}",
                Tone: "Good"));
        }

        // At most one upgrade fact is added. The priority is the bonus the player's aircraft
        // actually earns, then the per-class percentage offer, then the loyalty line, which
        // appears only when BoardLine returns text.
        if (fit is { UpgradeBonus: > 0m })
        {
            facts.Add(new Fact("Upgrade", "+" + Usd(fit.UpgradeBonus) + " bonus for your bigger jet",
                Tone: "Good"));
        }
        else if (j.UpgradeBonusPercentPerClass > 0m)
        {
            facts.Add(new Fact("Upgrade",
                $"pays +{j.UpgradeBonusPercentPerClass:0}% per class above minimum"));
        }
        else if (upgrade is not null
                 && UpgradeLoyalty.BoardLine(j, upgrade) is { } offered)
        {
            facts.Add(new Fact("Upgrade", offered, Tone: "Good"));
        }

        // This bonus and the repositioning cover below are also added into the displayed amount,
        // so these facts account for parts of the total.
        if (j.ReputationBonusAmount > 0m)
        {
            facts.Add(new Fact("Reputation", "+" + Usd(j.ReputationBonusAmount) + " for your reputation",
                Tone: "Good"));
        }

        if (j.RepositionCoverAmount > 0m)
        {
            facts.Add(new Fact("Repositioning",
                "+" + Usd(j.RepositionCoverAmount) + " from the client toward the repositioning",
                Tone: "Good"));
        }

        // A preference the cabin scoring already counts is left out here.
        var prefers = cabinOn && CabinRequests.IsScored(j)
            ? CabinRequests.Unscored(j)
            : j.SoftRequirements;
        // Null or empty preferences add no fact.
        if (prefers is { Length: > 0 })
        {
            facts.Add(new Fact("Prefers", prefers));
        }

        // How this region's demand sits against normal.
        var demand = RegionDemand.Note(j.DemandPercent);
        // A null note means nothing is said about demand. A note at exactly 100% would take the
        // Warn tone, since only values above normal count as Good.
        if (demand is not null)
        {
            facts.Add(new Fact("Demand", demand, Tone: j.DemandPercent > NormalDemand ? "Good" : "Warn"));
        }

        // The day's price climate.
        var market = WorldRhythm.MarketNote(j.MarketPercent);
        // Uses the same 100% threshold as demand for its tone.
        if (market is not null)
        {
            facts.Add(new Fact("Market", market, Tone: j.MarketPercent > NormalDemand ? "Good" : "Warn"));
        }

        // Every fact's value for the one-line summary, a preference marked as one.
        var factValues = facts
            .Select(f => f.Label == "Prefers" ? "prefers: " + f.Value! : f.Value!)
            .ToList();

        // Situational facts with Warn, Bad or Good tones. They are kept separate from the priced
        // facts and never enter the summary line.
        var facts2 = new List<Fact>();
        if (j.WeatherCause is not null)
        {
            // The detail text is filled only for a ferry with no passengers; otherwise it is
            // empty.
            facts2.Add(new Fact("Weather", j.WeatherCause,
                j.Pax == 0 ? "Ferry, no passengers" : "", "Warn"));
        }
        if (j.DisruptionNote is not null)
        {
            facts2.Add(new Fact("Disruption", j.DisruptionNote, Tone: "Warn"));
        }
        // The client needs Wi-Fi in flight, and pays more for it.
        if (j.IsWorkingFlight && cabinOn)
        {
            facts2.Add(new Fact("Working flight",
                "The client needs Wi-Fi along the route, and pays more for it",
                Tone: "Warn"));
        }
        // A clash is the only fact given the Bad tone.
        if (clash is not null)
        {
            facts2.Add(new Fact("Clash", clash, Tone: "Bad"));
        }
        if (bags is not null)
        {
            // The luggage verdict supplies both the text and, through BagsTone, the tone.
            facts2.Add(new Fact("Bags", bags.Line, Tone: BagsTone(bags.Fit)));
        }
        if (j.EventName is not null)
        {
            facts2.Add(new Fact("Event",
                j.EventTier is null ? j.EventName : j.EventName + " · " + j.EventTier + "-tier",
                Tone: "Warn"));
        }
        if (j.ReturnOfTripId is not null)
        {
            facts2.Add(new Fact("Return", "The client you flew here is booking the way back", Tone: "Good"));
        }

        // There are four exclusive stop wordings. With leg times, a long stop names where the
        // aircraft is free, and otherwise a non-deadline trip lists where it waits. Without leg
        // times, a long stop gives the free time and return time, and otherwise a multi-leg
        // non-deadline trip lists each wait with its deadline. A deadline trip with no long stop
        // gets none of them.
        if (times.Count > 0 && Itinerary.LongStop(j, maxWaitHours) is int stop)
        {
            var stopLegs = Itinerary.Of(j);
            facts2.Add(new Fact("Long stop",
                "Free at " + stopLegs[stop].FromIcao + " for other trips; the rest is booked for later",
                Tone: "Good"));
        }
        else if (times.Count > 0 && !j.IsDeadlineJob)
        {
            facts2.Add(new Fact("Standby",
                "The aircraft waits with the client at " +
                string.Join(", ", Itinerary.Of(j).Skip(1).Select(l => l.FromIcao)),
                Tone: "Warn"));
        }
        else if (Itinerary.LongStop(j, maxWaitHours) is int waitStop)
        {
            var waitLegs = Itinerary.Of(j);
            // The gap is the stop leg's window start minus the previous leg's landing, its start
            // plus block hours. For example, 08:00 plus 2.5 h lands at 10:30, and an 18:00 window
            // leaves 7.5 h. This relies on the stop index being at least 1.
            var previous = waitLegs[waitStop - 1];
            facts2.Add(new Fact("Long stop",
                $"{Ago(waitLegs[waitStop].WindowStartUtc - previous.WindowStartUtc.AddHours(previous.BlockHours))} free at {waitLegs[waitStop].FromIcao}: " +
                $"back by {waitLegs[waitStop].WindowStartUtc.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z",
                "The rest is booked for later", "Good"));
        }
        else if (Itinerary.IsMultiLeg(j) && !j.IsDeadlineJob)
        {
            facts2.Add(new Fact("Standby",
                "The aircraft waits with the client: be at " +
                string.Join(", ", Itinerary.Of(j).Skip(1).Select(l =>
                    l.FromIcao + " before " + l.WindowStartUtc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z")),
                Tone: "Warn"));
        }

        // Names of others travelling are shown only when the text is non-empty.
        if (j.AboardNames is { Length: > 0 } aboard)
        {
            facts2.Add(new Fact("Aboard", aboard + " with " + j.ClientName, Tone: "Good"));
        }

        // The first-call chain is checked in this order: agreement prefix, account prefix,
        // calendar entry, any other reason, then direct with no reason. The first match wins, even
        // when it adds no fact.
        var reason = j.FirstCallReason;
        if (j.DirectToPlayer && reason is not null && reason.StartsWith("Your agreement", StringComparison.Ordinal))
        {
            // The prefix and any following colons or spaces are removed. For example, "Your
            // agreement: Monthly shuttle" becomes "Monthly shuttle: yours first until 14:00Z, then
            // on the open board". The agreement shows time only, while the account wording below
            // adds the weekday.
            facts2.Add(new Fact("Your agreement",
                reason.Substring("Your agreement".Length).TrimStart(':', ' ') + ": yours first until " +
                j.FirstCallUntilUtc?.ToString("HH:mm", Formats.Usd) + "Z, then on the open board",
                Tone: "Good"));
        }
        else if (j.DirectToPlayer && reason is not null && reason.StartsWith("Your account", StringComparison.Ordinal))
        {
            facts2.Add(new Fact("Your account",
                reason.Substring("Your account".Length).TrimStart(':', ' ') + ": yours first until " +
                j.FirstCallUntilUtc?.ToString("ddd HH:mm", Formats.Usd) + "Z, then on the open board",
                Tone: "Good"));
        }
        else if (reason is { Length: > 0 } && j.AgendaEntryId is not null)
        {
            // A calendar-sourced reason on a trip not direct to the player still takes this
            // branch, so it adds no fact and is never shown as Stranded.
            if (j.DirectToPlayer)
            {
                facts2.Add(new Fact("From their calendar",
                    reason + ": yours alone until " +
                    j.FirstCallUntilUtc?.ToString("ddd HH:mm", Formats.Usd) + "Z, then on the open board",
                    Tone: "Good"));
            }
        }
        else if (reason is { Length: > 0 })
        {
            // The same reason text reads as a first call when the trip is direct to the player,
            // and as a stranded client otherwise.
            facts2.Add(j.DirectToPlayer
                ? new Fact("Called you first",
                    reason + ": yours alone until " +
                    j.FirstCallUntilUtc?.ToString("HH:mm", Formats.Usd) + "Z, then on the open board",
                    Tone: "Good")
                : new Fact("Stranded", reason, Tone: "Warn"));
        }
        else if (j.DirectToPlayer)
        {
            // With no reason, the wording priority is colleague, then referrer, then return trip,
            // then the loyal-client default.
            facts2.Add(new Fact("Direct booking",
                j.ColleagueOfName is { Length: > 0 } colleague
                    ? "A colleague of " + colleague + ": offered to you only"
                    : j.ReferredByName is { Length: > 0 } referrer
                        ? "Recommended by " + referrer + ": offered to you only"
                        : j.ReturnOfTripId is not null
                            ? "Offered to you only"
                            : "A loyal client offers this to you only",
                Tone: "Good"));
        }

        var dated = DatedFact(j, now);
        if (dated is not null)
        {
            // Inserted at index 0 so the dated fact always leads the situational list.
            facts2.Insert(0, dated);
        }

        var arriveBy = Itinerary.ArriveByUtc(j, 1);
        // A non-deadline return trip uses its departure window start even if that time has passed.
        // Otherwise a leave time counts only if it is still in the future; null switches all
        // timing text to the deadline.
        DateTime? ready = j.ReturnOfTripId is not null && !j.IsDeadlineJob
            ? j.DepartureWindowStartUtc
            : LeavesFromUtc(j) is DateTime leaves && leaves > now ? leaves : null;

        var when = ready.HasValue
            ? "Client ready " + ready.Value.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z"
            : "Arrive by " + arriveBy.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z";
        // The countdown measures to the ready time when there is one, otherwise to the arrive-by
        // deadline. The time chip below follows the same choice.
        var countdown = ready.HasValue
            ? $"in {Ago(ready.Value - now)}, arrive by {arriveBy.ToString("ddd HH:mm", Formats.Usd)}Z"
            : "depart any time, " + Ago(arriveBy - now) + " to the deadline";

        // For multi-leg trips the distance is the longest leg, followed by each later leg's origin
        // and window start.
        var routeLine = Itinerary.IsMultiLeg(j)
            ? $"{Itinerary.Route(j, " → ")}  ·  {Itinerary.Kind(j)}, longest leg {j.DistanceNm:N0} nm  ·  " +
              string.Join(", ", Itinerary.Of(j).Skip(1).Select(l =>
                  l.FromIcao + " " + l.WindowStartUtc.ToString("ddd HH:mm", Formats.Usd) + "Z"))
            : $"{j.OriginIcao} → {j.DestinationIcao}  ·  {j.DistanceNm:N0} nm";

        // Without a reposition airport this is empty. Otherwise it says whether the client covers
        // the cost or it is unpaid.
        var reposition = j.RepositionFromIcao is null
            ? ""
            : $"Reposition {j.RepositionNm:N0} nm from {j.RepositionFromIcao} first" +
              (j.RepositionCoverAmount > 0m
                  ? " (the client covers " + Usd(j.RepositionCoverAmount) + ": a loyal client helps)"
                  : " (unpaid)");

        var headline = $"{client}  ·  {j.Type}  ·  {j.Pax} pax";
        var wants = "Wants " + ClassProfiles.WithArticle(j.MinClass) + " or larger";
        // A freelance trip shows the pilot's share. Other trips sum the price, the fit's upgrade
        // bonus, the reputation bonus and the repositioning cover, for example 20,000 + 1,500 + 0
        // + 800 = 22,300.
        var amount = j.IsFreelance
            ? Usd(Share(j))
            : Usd(j.Price + (fit?.UpgradeBonus ?? 0m) + j.ReputationBonusAmount + j.RepositionCoverAmount);
        var factLine = string.Join("  ·  ", factValues);
        // With no fit computed, the row counts as eligible and the fit texts stay empty.
        var eligible = fit?.IsEligible ?? true;
        var fitNote = fit is null
            ? ""
            : !fit.IsEligible
                ? string.Join("; ", fit.Blockers)
                : fit.FuelStopNote is { } fuelNote
                    ? "You can fly this. " + fuelNote + "."
                    : "You can fly this";
        var runway = fit?.RunwayNote ?? "";
        var expires = j.ExpiresUtc is { } expiresAt ? "leaves the board in " + Ago(expiresAt - now) : "";

        // Mirrors the first-call fact chain in upper-case banner form. Every segment ends with a
        // separator so the pieces can be concatenated directly.
        string firstCallBanner;
        if (reason is not { Length: > 0 })
        {
            firstCallBanner = !j.DirectToPlayer
                ? ""
                : j.ColleagueOfName is { Length: > 0 } colleagueOf
                    ? "DIRECT BOOKING · a colleague of " + colleagueOf + "  ·  "
                    : j.ReferredByName is { Length: > 0 } referredBy
                        ? "DIRECT BOOKING · recommended by " + referredBy + "  ·  "
                        : j.ReturnOfTripId is not null
                            ? "offered to you only  ·  "
                            : "DIRECT BOOKING · a loyal client offers this to you only  ·  ";
        }
        else if (j.AgendaEntryId is not null)
        {
            firstCallBanner = j.DirectToPlayer ? "FROM THEIR CALENDAR · " + reason + "  ·  " : "";
        }
        else
        {
            firstCallBanner = j.DirectToPlayer
                ? "CALLED YOU FIRST · " + reason + "  ·  "
                : "STRANDED · " + reason + "  ·  ";
        }

        // The banner order is weather, clash, event, return, first call, then the client line
        // last. Disruption appears only as a fact and a tag, never here.
        var banner = string.Concat(
            j.WeatherCause is not null
                ? "WEATHER · " + j.WeatherCause + (j.Pax == 0 ? " · ferry, no passengers" : "") + "  ·  "
                : "",
            clash is not null ? "CLASH · " + clash + "  ·  " : "",
            j.EventName is null
                ? ""
                : "EVENT · " + (j.EventTier is not null ? j.EventTier + "-TIER · " : "") + j.EventName + "  ·  ",
            j.ReturnOfTripId is not null ? "RETURN · the client you flew here is booking the way back  ·  " : "",
            firstCallBanner,
            ClientText.Line(j.Client, j, tripsFlown));

        var withArticle = ClassProfiles.WithArticle(j.MinClass);
        // The client facts with a Needs line added. The class text is capitalized by hand, which
        // assumes the text from WithArticle is non-empty.
        IReadOnlyList<Fact> about =
        [
            .. ClientText.Facts(j.Client, j, tripsFlown, false),
            new Fact("Needs", $"{char.ToUpperInvariant(withArticle[0])}{withArticle.Substring(1)} or larger"),
        ];

        var booked = j.Status == TripStatus.Taken ? "Booked by " + j.TakenByOperatorName : "";
        var freelance = !j.IsFreelance
            ? ""
            : $"Freelance for {j.OperatorName}  ·  your pay {j.PilotSharePercent:0.#}% of {Usd(j.Price)}";
        // The percentage becomes a multiplier: 150 reads "1.5×" and 125 reads "1.25×".
        var premium = !j.IsPremium
            ? ""
            : $"PREMIUM · pays {j.PayoutPercent / 100m:0.0#}× the class rate · " + $"must arrive by {arriveBy:HH:mm}Z";
        var route = Itinerary.IsMultiLeg(j) ? Itinerary.Route(j, " → ") : j.OriginIcao + " → " + j.DestinationIcao;
        var distance = Itinerary.IsMultiLeg(j)
            ? $"{Itinerary.Kind(j)}, longest leg {j.DistanceNm:N0} nm"
            : $"{j.DistanceNm:N0} nm";

        // Only the first matching condition sets the tag, so a premium weather trip is tagged
        // PREMIUM.
        var tag = j.IsPremium ? "PREMIUM"
            : j.WeatherCause is not null ? "WEATHER"
            : j.DisruptionNote is not null ? "DELAYED"
            : j.EventName is not null ? "EVENT"
            : j.ReturnOfTripId is not null ? "RETURN"
            : j.DirectToPlayer ? "DIRECT"
            : j.PlannedFuelStopCount > 0 ? "FUELSTOP"
            : j.QuickStops ? "QUICKSTOPS"
            : j.IsWorkingFlight && cabinOn ? "WORKING"
            : j.RepositionFromIcao is not null ? "REPOSITION"
            : "";

        // An ineligible fit is shortened to its first blocker alone, which assumes at least one
        // blocker is present.
        var fitShort = fit is null
            ? ""
            : fit.IsEligible
                ? fit.FuelStopNote is null ? "Can fly" : "Can fly, fuel stop"
                : ShortReason(fit.Blockers[0]);

        var typeChip = Tones.JobType(j.Type);
        // The span is passed along with the label, leaving the chip's tone to TimeLeft.
        var timeChip = ready.HasValue
            ? Tones.TimeLeft("ready in " + Ago(ready.Value - now), ready.Value - now)
            : Tones.TimeLeft("due in " + Ago(arriveBy - now), arriveBy - now);
        var motiveChip = motive is null ? null : Tones.MotiveChip(motive);
        var motiveLine = motive?.Line ?? "";

        // Without a names dictionary, null is passed on for each airport.
        var originName = AirportNames.Short(names?.GetValueOrDefault(j.OriginIcao));
        var destinationName = AirportNames.Short(names?.GetValueOrDefault(j.DestinationIcao));
        var className = ClassProfiles.DisplayName(j.MinClass);
        var whenShort = ready.HasValue
            ? ready.Value.ToString("dd MMM HH:mm", Formats.Usd) + "Z"
            : "by " + arriveBy.ToString("dd MMM HH:mm", Formats.Usd) + "Z";
        var kind = Itinerary.IsMultiLeg(j) ? Itinerary.Kind(j) : "";
        var distanceShort = $"{j.DistanceNm:N0} nm";
        var aircraftLine = j.IsFreelance
            ? AircraftLabels.Name(j.OperatorAircraftType)
            : Capitalized(ClassProfiles.DisplayName(j.MinClass)) + " or larger";
        // Empty parts are dropped before joining, so a missing registration or sim model leaves no
        // stray separator.
        var aircraftDetail = j.IsFreelance
            ? string.Join(" · ", new[]
              {
                  j.OperatorAircraftRegistration ?? "",
                  (sim.HasValue ? SimModels.Named(sim.Value, simName) : null) ?? "",
              }.Where(s => s.Length > 0))
            : "";
        // A row with no sim model is never marked native.
        var native = sim.HasValue && SimModels.IsNative(sim.Value);

        // The last three positional values are always null, false and empty here. The departs chip
        // is set only when there are no leg-time cells.
        return new CharterRow(j.Id, when, countdown, routeLine, reposition, headline, wants, amount,
            factLine, eligible, fitNote, runway, expires, j.IsPremium, premium, banner, j.IsFreelance,
            freelance, booked, route, distance, client, tag, fitShort, typeChip, timeChip, motiveChip,
            motiveLine, j.OriginIcao, j.DestinationIcao, originName, destinationName, j.Pax, className,
            whenShort, kind, distanceShort, aircraftLine, aircraftDetail, native, facts2, about, facts,
            j.EventTier, j.ClientId, StopsNote(j), null, false, "")
        {
            LegTimes = times,
            DepartsChip = times.Count > 0 ? null : DepartsTag(j),
            FreelanceAircraft = j.IsFreelance
                ? "In " + j.OperatorAircraftRegistration + ", " + AircraftLabels.Name(j.OperatorAircraftType)
                : "",
        };
    }

    /// <summary>
    /// An empty string is returned unchanged, since indexing its first character would throw.
    /// </summary>
    private static string Capitalized(string s) =>
        s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
}
