/*
 * Builds one read-only debrief for a saved flight log from the save database, with no change
 * tracking. BuildAsync finds the aircraft and its type, the trip that holds this log as a leg, and
 * the ledger lines, then rates quality and comfort and copies the log's measurements into a
 * FlightDebrief. Trip-wide money, the reputation event, happenings and cabin request results only
 * appear on the debrief of the trip's last occupied leg, and only after the trip has settled.
 * Figures and CabinFigures turn the log's comfort measurements into rows that each give a value, a
 * limit text, seconds and noticed or bad flags. Line gives each ledger category its label.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

// One story for one saved flight: the aircraft, the trip this was a leg of, the money that
// leg moved, the quality and comfort ratings, and what it earned the client.
public static class FlightDebriefs
{
    /// <summary>
    /// Each options argument switches off parts of the debrief when null: without reputation there
    /// is no quality, comfort rating, landing word or comfort figures; without tracking there are
    /// no comfort figures; without crew the comfort speed factor stays at 1.
    /// </summary>
    public static async Task<FlightDebrief> BuildAsync(SaveDbContext db, FlightLog log,
        ReputationOptions? reputation, CrewOptions? crew, TrackingOptions? tracking = null, CancellationToken ct = default)
    {
        // The type is loaded with the aircraft so that, when the aircraft row exists, no second
        // query is needed for the type.
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .FirstOrDefaultAsync(a => a.Id == log.AircraftId, ct);
        var name = log.AircraftTypeName;
        // When no aircraft row matches the log, the type is looked up by the name stored on the
        // log; with no stored name the type stays null and the ratings below get no type row.
        var typeRow = aircraft?.Type ?? (name is null ? null : await db.AircraftTypes.AsNoTracking().FirstOrDefaultAsync(t => t.JetCardName == name, ct));

        // The trip is found through its legs, so a log that is not a leg of any trip leaves trip,
        // leg and all trip fields null.
        var trip = await db.Trips.AsNoTracking().Include(t => t.Legs).FirstOrDefaultAsync(t => t.Legs.Any(l => l.FlightLogId == log.Id), ct);
        // First cannot fail here, because the trip was chosen by the same leg condition.
        var leg = trip?.Legs.First(l => l.FlightLogId == log.Id);
        // Only occupied legs count, so an empty positioning leg flown after the last passenger leg
        // does not carry the settlement.
        var lastLeg = trip?.Legs.Where(l => l.IsOccupied).MaxBy(l => l.Sequence);
        // Example: legs 1 and 2 carry passengers and leg 3 is empty; once the trip has a settled
        // time, only the debrief of leg 2 gets the settled trip id, and legs 1 and 3 show only
        // their own money.
        var settledTripId = trip is { SettledUtc: not null } && lastLeg?.FlightLogId == log.Id ? trip.Id : (Guid?)null;
        // A single query takes this leg's entries and, when this is the settling leg, every entry
        // tagged with the trip id.
        var thisLegs = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.FlightLogId == log.Id || (settledTripId != null && e.TripId == settledTripId))
            .ToListAsync(ct);

        // This leg's own entries come first as Line rows marked as not trip-wide.
        var money = thisLegs.Where(e => e.FlightLogId == log.Id).Select(e => Line(e, false)).ToList();
        if (settledTripId is not null)
        {
            // Trip-level entries with no flight log, other than purchases and sales, go in front
            // of this leg's lines, largest amount first.
            money.InsertRange(0, thisLegs.Where(e => e.FlightLogId is null && e.Category is not (LedgerCategory.AircraftPurchase or LedgerCategory.AircraftSale))
                .OrderByDescending(e => e.Amount).Select(e => Line(e, true)));
            // Entries of the trip's other legs are summed into one line; for example -120 and -80
            // give a single "Earlier legs" line of -200, and a sum of zero adds no line.
            var earlierLegs = thisLegs.Where(e => e.FlightLogId is not null && e.FlightLogId != log.Id).Sum(e => e.Amount);
            if (earlierLegs != 0) money.Add(new FlightMoneyLine("Earlier legs", "landing fees and maintenance", earlierLegs, true));
        }

        // Stays null for settled, unoccupied, stop-less or freelance legs.
        decimal? paidLater = null;
        // Only for an occupied leg of an unsettled, non-freelance trip that has a stop number.
        if (trip is not null && !settledTripId.HasValue && leg is { IsOccupied: true, Stop: { } stop } && !trip.IsFreelance)
        {
            // The stop is used one-based: stop 2 reads the second itinerary entry, and a stop past
            // the end gives null and so no later payment.
            var next = Itinerary.Of(trip).ElementAtOrDefault(stop - 1);
            // The price only counts when that itinerary entry ends where this leg landed.
            if (next is not null && next.ToIcao == leg.ToIcao) paidLater = next.Price;
        }

        var quality = reputation is null ? null : FlightQuality.Rate(log, typeRow, reputation.FlightQuality);

        // The comfort rating goes by the crew member who looked after the cabin: the first
        // officer if there was one, else the captain.
        ComfortRating? flightComfort = null;
        // Comfort is only rated for an occupied leg of a trip with passengers, so a positioning
        // leg or an empty trip gets no rating.
        if (reputation is not null && leg is { IsOccupied: true } && trip is not null && trip.Pax > 0)
        {
            // The first officer's id is preferred, and the captain's is used only when the log has
            // no first officer.
            var id = log.CopilotId ?? log.CaptainId;
            var person = id is null ? null : await db.Crew.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
            // A missing crew row or missing crew options give the neutral factor 1 instead of the
            // crew member's service factor.
            var speed = person is null || crew is null ? 1 : CrewRules.ComfortFactor(person.Service, crew);
            flightComfort = PassengerComfort.Rate(log, reputation.Comfort, trip, typeRow, speed, person?.Name);
        }

        // The newest reputation event of the trip is taken, and only on the settling leg's
        // debrief.
        var reputationEvent = settledTripId is null ? null : await db.ReputationEvents.AsNoTracking()
            .Where(e => e.TripId == trip!.Id).OrderByDescending(e => e.OccurredUtc).FirstOrDefaultAsync(ct);
        string? cardWords = null;
        // The card words are shown only when the client collected the card within a minute of that
        // reputation event; for example an event at 14:00:20 and a card at 14:00:50 are 30 seconds
        // apart, so the words appear.
        if (reputationEvent is not null && trip!.ClientId is { } cardClientId &&
            await db.ClientRelations.AsNoTracking().FirstOrDefaultAsync(r =>
                r.ClientId == cardClientId && r.CompanyId == trip.CompanyId, ct) is { CardCollectedUtc: { } collectedAt } relation &&
            Math.Abs((collectedAt - reputationEvent.OccurredUtc).TotalMinutes) < 1)
            cardWords = relation.CardWords;

        // The squawks this flight raised, each with where it stands and what caused it.
        var squawks = (await db.Squawks.AsNoTracking()
            .Where(s => s.FlightLogId == log.Id).OrderBy(s => s.RaisedUtc).ToListAsync(ct))
            .Select(s => $"{s.Title}: {BelveRo.Core.Maintenance.SquawkRules.Standing(s, log.BlockInUtc ?? log.CreatedUtc)}" +
                         $"{(BelveRo.Core.Maintenance.SquawkRules.CauseText(s) is { Length: > 0 } cause ? $", from {cause}" : "")}")
            .ToList();

        // What happened on the trip, once it has settled.
        var happenings = settledTripId is null ? [] : await db.TripHappenings.AsNoTracking()
            .Where(h => h.TripId == trip!.Id && h.Outcome != null).OrderBy(h => h.PostedUtc).Select(h => h.Outcome!).ToListAsync(ct);

        // Fuel used is block-out fuel minus block-in fuel (or landing fuel when there is no
        // block-in reading) and is null when the later reading is higher; the flown time falls
        // back from block-in to landing to log creation; a freelance trip with no aircraft row
        // takes the operator's registration; a leg counts as positioning on a ferry trip or when
        // nobody was aboard.
        return new FlightDebrief
        {
            FlightLogId = log.Id,
            FlownUtc = log.BlockInUtc ?? log.LandingUtc ?? log.CreatedUtc,
            From = log.DepartureIcao,
            To = log.ArrivalIcao ?? "",
            Registration = aircraft?.Registration ?? (trip?.IsFreelance == true ? trip.OperatorAircraftRegistration : null),
            AircraftType = typeRow?.JetCardName ?? log.AircraftTypeName,
            Purpose = log.Purpose,
            Outcome = log.Outcome,
            VoidReason = log.VoidReason,
            Synthetic = log.IsSynthetic,
            BlockMinutes = Minutes(log.BlockOutUtc, log.BlockInUtc),
            AirMinutes = Minutes(log.TakeoffUtc, log.LandingUtc),
            FuelUsedLb = log.FuelBlockOutLb is { } o && (log.FuelBlockInLb ?? log.FuelLandingLb) is { } i && o >= i
                ? o - i : (double?)null,
            TouchdownFpm = log.TouchdownVerticalSpeedFpm,
            TouchdownG = log.TouchdownG,
            MaxAltitudeFt = log.MaxAltitudeFt,
            Landing = LandingWord(log, reputation),
            TripId = trip?.Id,
            TripRoute = trip is null ? null : Itinerary.Route(trip, " → "),
            ClientName = trip is { IsFerry: false } ? trip.ClientName : null,
            Freelance = trip?.IsFreelance == true,
            OperatorName = trip?.OperatorName,
            Leg = leg?.Sequence,
            Legs = trip?.Legs.Count,
            Positioning = trip is not null && (trip.IsFerry || leg is { IsOccupied: false }),
            SettledTrip = settledTripId is not null,
            TripOutcome = settledTripId is null ? null : trip!.Outcome,
            TripNote = settledTripId is null ? null : trip!.OutcomeNote,
            Money = money,
            PaidLater = paidLater,
            Quality = quality?.Items ?? [],
            ComfortRating = flightComfort?.Rating,
            ComfortWords = flightComfort?.Words,
            ComfortReasons = flightComfort?.Reasons ?? [],
            // Each comfort figure against the limit it is judged by.
            ComfortFigures = reputation is null || tracking is null ? [] : Figures(log, tracking, reputation),
            Requests = settledTripId is null ? [] : BelveRo.Core.Cabin.CabinRequests.FromJson(trip!.RequestResultsJson),
            Squawks = squawks,
            Happenings = happenings,
            HasReputation = reputationEvent is not null,
            ReputationGroup = reputationEvent?.Group,
            ReputationDelta = reputationEvent?.Delta,
            ReputationAfter = reputationEvent?.After,
            LoyaltyDelta = reputationEvent?.LoyaltyDelta,
            LoyaltyAfter = reputationEvent?.LoyaltyAfter,
            Loyal = reputationEvent?.LoyaltyAfter is { } l && reputation != null && l >= reputation.LoyalAt,
            CardWords = cardWords,
        };
    }

    /// <summary>
    /// Null when either time is missing or the end is before the start; for example 10:00 to 11:30
    /// gives 90.
    /// </summary>
    private static double? Minutes(DateTime? from, DateTime? to) =>
        from is { } a && to is { } b && b >= a ? (b - a).TotalMinutes : (double?)null;

    /// <summary>The comfort figures of a flight, each against the limit it is judged by.</summary>
    private static IReadOnlyList<ComfortFigure> Figures(FlightLog log, TrackingOptions t, ReputationOptions reputation)
    {
        // With no turbulence reading there are no figures at all, not even the cabin ones.
        if (log.RideVerticalRmsG is not { } rms) return [];
        var c = reputation.Comfort;
        // A figure is noticed once its seconds past the limit reach the configured minimum.
        bool Noticed(double seconds) => seconds >= c.MinSecondsNoticed;
        // Invariant formatting keeps a dot as the decimal mark whatever the machine's culture.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The three warning durations are added, so 3 s of overspeed and 2 s of flap overspeed
        // count as 5 s against the notice threshold.
        var warnings = log.OverspeedSeconds + log.FlapOverspeedSeconds + log.GearOverspeedSeconds;
        // This order is the display order; the cabin altitude and landing rows are slotted in
        // later.
        var figures = new List<ComfortFigure>(6)
        {
            new("Bank", log.MaxBankDeg is { } bank ? $"{bank.ToString("0.0", inv)}°" : "", $"{t.ComfortSteepBankDeg.ToString("0", inv)}°",
                log.SteepBankSeconds, Noticed(log.SteepBankSeconds)),
            new("G force", log.MinG is { } minG && log.MaxG is { } maxG ? $"{minG.ToString("0.00", inv)} to {maxG.ToString("0.00", inv)} g" : "",
                $"{t.ComfortLowG.ToString("0.0", inv)} to {t.ComfortHighG.ToString("0.0", inv)} g",
                log.HighGSeconds, Noticed(log.HighGSeconds)),
            new("Pitch", log.MaxPitchUpDeg is { } pitchUp && log.MaxPitchDownDeg is { } pitchDown
                    ? $"{pitchUp.ToString("0.0", inv)}° up, {pitchDown.ToString("0.0", inv)}° down" : "",
                $"{t.ComfortPitchUpDeg.ToString("0", inv)}° up, {t.ComfortPitchDownDeg.ToString("0", inv)}° down",
                log.SteepPitchSeconds, Noticed(log.SteepPitchSeconds)),
            new("Turbulence", $"{rms.ToString("0.00", inv)} g rms", $"{c.BumpyRideRmsG.ToString("0.00", inv)} g rms", null, rms >= c.BumpyRideRmsG),
            new("Cabin rate", log.MaxCabinClimbFpm is { } climb && log.MaxCabinDescentFpm is { } descent
                    ? $"{climb.ToString("N0", inv)} fpm up, {descent.ToString("N0", inv)} down" : "",
                $"{t.ComfortCabinClimbFpm.ToString("N0", inv)} fpm up, {t.ComfortCabinDescentFpm.ToString("N0", inv)} down",
                log.CabinRateSeconds, Noticed(log.CabinRateSeconds)),
            new("Speed warnings", WhichWarnings(log), "none", warnings, Noticed(warnings)),
        };
        // The cabin altitude, when the flight reported one, goes just before the cabin rate;
        // past its limit it counts as bad.
        if (PassengerComfort.CabinAltitude(log, c) is { } cabin)
        {
            // The cabin rate row is always in the list, so the found index is valid and the cabin
            // altitude goes just in front of it.
            figures.Insert(figures.FindIndex(f => f.Name == "Cabin rate"),
                new ComfortFigure("Cabin altitude", $"{cabin.ToString("N0", inv)} ft",
                    PassengerComfort.CabinLimitText(c),
                    null, PassengerComfort.CabinNoticed(cabin, c), PassengerComfort.CabinWord(cabin, c), cabin > c.CabinLimitFt));
        }
        // The touchdown rate against what the cabin feels; a bounce is always noticed.
        if (LandingWord(log, reputation) is { } landing && log.TouchdownVerticalSpeedFpm is { } fpm)
            figures.Add(new ComfortFigure("Landing", $"{Math.Abs(fpm).ToString("N0", inv)} fpm",
                $"{c.LandingFeltAboveFpm.ToString("N0", inv)} fpm",
                null, Math.Abs(fpm) > c.LandingFeltAboveFpm || log.Bounces > 0, landing, landing == "hard"));
        // The seatbelt sign and the cabin service.
        figures.AddRange(CabinFigures(log));
        // The list is complete only after the cabin rows have been appended.
        return figures;
    }

    /// <summary>The cabin side of a flight: the seatbelt sign, the drinks and the meal, and the descent call,
    /// each judged against what the credit line says the passengers got.</summary>
    internal static IEnumerable<ComfortFigure> CabinFigures(FlightLog log)
    {
        // Every text is formatted with the invariant culture, as in the other figures.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // A missing credit line is treated as empty, so every check below finds nothing bought and
        // the drinks read "not finished".
        var credit = log.InflightCreditWords ?? "";

        // The belt sign: how long it was off in rough air, and whether it was off for the taxi, the takeoff
        // or the landing. Nothing when it was all clean.
        var offAt = new List<string>();
        // Under a minute is shown in seconds, otherwise in minutes with at most one decimal: 45
        // gives "45 s" and 90 gives "1.5 min".
        if (log.CabinSignOffRoughSeconds > 0) offAt.Add(log.CabinSignOffRoughSeconds < 60
            ? $"{log.CabinSignOffRoughSeconds.ToString("0", inv)} s in rough air"
            : $"{(log.CabinSignOffRoughSeconds / 60).ToString("0.#", inv)} min in rough air");
        if (log.CabinSignOffAtTakeoff) offAt.Add("for the taxi out or the takeoff");
        if (log.CabinSignOffAtLanding) offAt.Add("for the landing or the taxi in");
        // The row is built only when at least one fault was found, and it is always noticed and
        // bad.
        if (offAt.Count > 0)
            yield return new ComfortFigure("Seatbelt sign", "off " + string.Join(", ", offAt),
                "on in rough air, the taxi, the takeoff and the landing", log.CabinSignOffRoughSeconds > 0 ? log.CabinSignOffRoughSeconds : null,
                Noticed: true, Word: "off", Bad: true);

        // Each service row appears only when the log recorded a time for that service.
        if (log.DrinksServedMinutes is { } drinksAt)
        {
            // The match is ordinal and case-sensitive against the credit text.
            var bought = credit.Contains("drinks", StringComparison.Ordinal);
            yield return new ComfortFigure("Drinks", $"{drinksAt.ToString("0", inv)} min served", "in cruise, before the descent", null, Noticed: true,
                Word: log.DrinksSpilled ? "spilled" : bought ? "served" : "not finished",
                Bad: log.DrinksSpilled || !bought);
        }
        // A spill takes precedence over the credit, just as it does for the drinks.
        if (log.MealServedMinutes is { } mealAt)
        {
            // Either "meal" or "catering" in the credit counts as the meal having been bought.
            var bought = credit.Contains("meal", StringComparison.Ordinal) || credit.Contains("catering", StringComparison.Ordinal);
            yield return new ComfortFigure("The meal", $"{mealAt.ToString("0", inv)} min served", "in cruise, before the descent", null, Noticed: true,
                Word: log.MealSpilled ? "spilled" : bought ? "served" : "not served",
                Bad: log.MealSpilled || !bought);
        }
        // A negative time means the call came before the descent began.
        if (log.DescentCallMinutes is { } callAt)
        {
            // The call counts as in time only when the credit line carries that exact phrase.
            var told = credit.Contains("told when to expect the landing", StringComparison.Ordinal);
            // For example -12 gives "12 min before the descent" and 5 gives "5 min into it".
            yield return new ComfortFigure("Descent call", callAt < 0 ? $"{(-callAt).ToString("0", inv)} min before the descent" : $"{callAt.ToString("0", inv)} min into it",
                "near the descent", null, Noticed: true, Word: told ? "in time" : "out of time");
        }
    }

    /// <summary>Which of the three speed warnings sounded; "none" when all were silent.</summary>
    private static string WhichWarnings(FlightLog log)
    {
        // The names keep a fixed order; flaps for 4 s and gear for 2 s give "flaps, gear".
        var heard = new[] { (log.OverspeedSeconds, "overspeed"), (log.FlapOverspeedSeconds, "flaps"), (log.GearOverspeedSeconds, "gear") }
            .Where(w => w.Item1 > 0).Select(w => w.Item2).ToList();
        return heard.Count == 0 ? "none" : string.Join(", ", heard);
    }

    /// <summary>A flight's touchdown word; null without reputation settings, a landing time or a
    /// touchdown rate.</summary>
    private static string? LandingWord(FlightLog log, ReputationOptions? reputation) =>
        reputation is not null && log.LandingUtc is not null && log.TouchdownVerticalSpeedFpm is { } feet
            ? PassengerComfort.LandingWord(feet, log.Bounces, reputation) : null;

    /// <summary>
    /// The trip flag marks lines that belong to the whole trip; a card entry's sign picks its
    /// wording, and any category not listed falls back to its enum name.
    /// </summary>
    private static FlightMoneyLine Line(LedgerEntry e, bool trip) => new(
        e.Category switch
        {
            LedgerCategory.Fuel => "Fuel",
            LedgerCategory.CharterRevenue => "Charter payment",
            LedgerCategory.PilotPay => "Your pay",
            LedgerCategory.Penalty => "Penalty",
            LedgerCategory.Fees => "Landing and handling",
            LedgerCategory.MaintenanceWork => "Maintenance reserve",
            LedgerCategory.AircraftRental => "Aircraft rental",
            LedgerCategory.RentalIncome => "Rental income",
            LedgerCategory.CrewPay => "First officer",
            LedgerCategory.CrewTravel => "First officer's travel",
            LedgerCategory.TripServiceIncome => "Paid by the client",
            LedgerCategory.TripServiceCost => "Services",
            LedgerCategory.Subcharter => "Sub-charter",
            LedgerCategory.DeIcing => "De-icing",
            LedgerCategory.FboContract => "FBO contract",
            LedgerCategory.JetCardBalance => e.Amount < 0 ? "From the jet card" : "Back on the jet card",
            _ => e.Category.ToString()
        }, e.Description, e.Amount, trip);
}
