/*
 * Builds the home desk's lists from many reads. LoadNextUpAsync starts every read at once, then
 * awaits each in turn and turns late alerts, the active trip, crew trips, bookings and bids,
 * contracts, deals, maintenance, offers and loans into rows, each paired with the instant it sorts
 * by. Those rows are sorted once, warnings first and then by time, and split into Attention,
 * FleetNext and NextUp. All three lists are cleared and refilled together, so the counts and Has
 * flags raised afterwards match them. LoadActivityAsync fills the Activity feed with day headings
 * and new markers, then may stamp the last-seen time. Static helpers turn due inspections and
 * instants into short labels.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Finance;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.App;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>The desk: what is done, what is wrong, what is next.</summary>
public sealed partial class HomePageViewModel : PageViewModel
{
    // One question, one place (09 doc 19): Next up is what's mine to do, Fleet next is what's out making me money.
    private async Task LoadNextUpAsync(DateTime now)
    {
        // Every row carries the instant it sorts by. Rows for things that need the pilot
        // immediately use now, so they sort to the head of their list.
        var rows = new List<(DateTime At, NextRow Row)>();
        // Fetches go out together (09 doc 19).
        var activeTask = trips.GetActiveTripAsync();
        // The crews read is optional: when crews is null, crewsRead stays null and the crew section
        // below is skipped.
        var crewsRead = crews?.TripsAsync();
        var tendersRead = tenders.ListAsync();
        var maintenanceRead = maintenance.StatusAsync();
        var financeRead = finance.StateAsync();
        var contractsRows = new List<(DateTime At, NextRow Row)>();
        // Contract and deal rows go into their own lists rather than into rows. Because rows is
        // local here, those tasks never touch it while this method adds to it, and their lists are
        // merged only after each task is awaited.
        var contractsRead = ContractsNextAsync(contractsRows, now);
        var dealRows = new List<(DateTime At, NextRow Row)>();
        var dealsRead = DealsNextAsync(dealRows, now);
        Observe(crewsRead, tendersRead, maintenanceRead, financeRead, contractsRead, dealsRead);

        // _activeTrip must be set before the late alerts are read, because each alert's wording
        // and target page depend on whether it belongs to this trip.
        _activeTrip = await activeTask;
        foreach (var late in await LateAlertsSafelyAsync())
        {
            // Only alerts that are not yet told, are flagged Prompt, and have Crew null or false
            // become rows.
            if (!late.Told && late.Prompt && late.Crew is not true)
            {
                rows.Add(late.TripId == _activeTrip?.Id
                    // On the flight itself it is the warning the pilot is living in (09 doc 17): the same words, in
                    // Needs Attention, with the two answers one click apart.
                    ? new(now, new NextRow("IconClockOutline", $"{late.ClientName}'s trip is forecast {late.MinutesLate} min late at {late.ToIcao}",
                        late.Cause + ". Tell them on the Trip page: the earlier, the better they take it.",
                        "now", typeof(TripPageViewModel), "Tell them", true, "Later"))
                    // A booking between legs: tell them where it stands before the crew gets there.
                    : new(now, new NextRow("IconClockOutline", $"{late.ClientName}'s booking is forecast {late.MinutesLate} min late at {late.ToIcao}",
                        late.Cause + ". Tell them from the Booked tab.",
                        "now", typeof(CharterBoardPageViewModel), "Booked", true, "Later", "Booked")));
            }
        }

        // ─── THE LEG — the flight carrying checks, and the next-up card points at it ────────
        if (_activeTrip is { } trip)
        {
            var leg = TripRules.NextLeg(trip);
            var route = Itinerary.Route(trip, " → ");
            {
                // A pending happening on the active trip is shown with a countdown to its
                // answer-by time, ahead of the leg itself.
                var happening = await HappeningSafelyAsync();
                if (happening is not null)
                    rows.Add(new(now, new NextRow("IconAlertCircleOutline", happening.Title, happening.Text + " " + happening.DefaultText,
                        Countdown(happening.AnswerByUtc, now), typeof(TripPageViewModel), "Answer", true, "Later")));
            }
            // A diversion, or no remaining leg, means the trip cannot go on by itself, so a
            // decision row takes the place of the leg row.
            if (trip.DivertedAtIcao is not null || leg is null)
                rows.Add(new(now, new NextRow("IconAlertCircleOutline", $"Trip {route} needs a decision", trip.ClientName,
                    "now", typeof(TripPageViewModel), "Decide", true, "Later")));
            else
            {
                // A ready time counts only while it is in the future. Ready at 14:00Z with now at
                // 12:00Z gives departsAt 14:00Z; a past ready time leaves readyAt null and the row
                // sorts at now.
                var readyAt = TripRules.ReadyFromUtc(trip, leg) is { } ready && ready > now ? ready : (DateTime?)null;
                var departsAt = readyAt ?? now;
                var dispatched = leg.Status == LegStatus.Dispatched;
                var homeLine = dispatched ? "Dispatched. Start tracking on the stand when you're ready."
                    : "Not dispatched yet: fetch the SimBrief OFP and dispatch.";
                if (!DeskShowsTheLeg)
                    rows.Add(new(departsAt, new NextRow(dispatched ? "IconAirplaneTakeoff" : "IconMapMarkerPath",
                        $"Leg {leg.Sequence}: {leg.FromIcao} → {leg.ToIcao}" + (trip.IsFerry ? ", positioning flight" : leg.IsOccupied ? $" with {trip.ClientName}" : ", repositioning"),
                        readyAt is { } at
                            ? $"The client's ready at {leg.FromIcao} from {at:ddd dd MMM HH:mm}Z: be there with the aircraft before then. {homeLine}"
                            : homeLine,
                        Countdown(departsAt, now), typeof(TripPageViewModel), dispatched ? "Fly" : "Dispatch", false, "Later", dispatched ? "Flight" : "Dispatch")));
            }
        }

        // A crew trip awaiting a decision yields only the decision row. Otherwise its first leg
        // that has neither landed, ended nor been cancelled is shown, timed at the planned report while
        // scheduled, and at landing (or planned block-in) once under way.
        if (crewsRead is not null)
            foreach (var t in await crewsRead)
            if (t.DecisionDueUtc is { } due)
                rows.Add(new(now, new NextRow("IconAlertCircleOutline", $"Your crew landed at {t.DivertedAtIcao}: choose what happens next",
                    $"{t.Route} for {t.ClientName} · {t.CaptainName} decides at {due:HH:mm}Z if you don't", "now",
                    typeof(FleetTripsPageViewModel), "Decide", true, "Later")));
            else if (t.Legs.FirstOrDefault(l => l.Phase is not (CrewLegPhase.Landed or CrewLegPhase.Done or CrewLegPhase.Cancelled)) is { } leg)
                rows.Add(new(leg.Phase == CrewLegPhase.Planned ? leg.PlannedReportUtc : leg.LandingUtc ?? leg.PlannedBlockInUtc, new NextRow("IconAccountGroup",
                    $"Crew: {leg.FromIcao} → {leg.ToIcao} in {t.Registration}",
                    $"{leg.State} · {t.CaptainName}{(t.FirstOfficerName is null ? "" : " and " + t.FirstOfficerName)} · {t.Route} for {t.ClientName}",
                    Countdown(leg.Phase == CrewLegPhase.Planned ? leg.PlannedReportUtc : leg.LandingUtc ?? leg.PlannedBlockInUtc, now),
                    typeof(FleetTripsPageViewModel), "Fleet trips", false, "Later")));

        var bookings = await tendersRead;
        // Computed over every listing, before the loop filters them by status.
        _hasBooking = bookings.Any(v => v.Tender.Status == TripStatus.Booked);
        foreach (var v in bookings)
        {
            var t = v.Tender;
            var route = Itinerary.Route(t, " → ");
            // A booked trip with a captain assigned is queued for a crew. The continue keeps it
            // from also matching the booked branches below, and whether the row is flagged follows
            // canRun from QueuedLines.Of.
            if (t.Status == TripStatus.Booked && t.BookedCaptainId is not null)
            {
                var (queueNote, canRun) = QueuedLines.Of(t.QueueProblem);
                rows.Add(new(TripRules.DepartsUtc(t), new NextRow("IconCalendar", $"Queued for a crew: {route} for {t.ClientName}",
                    queueNote, Countdown(TripRules.DepartsUtc(t), now), typeof(CharterBoardPageViewModel), "Booked", canRun, "Later", "Booked")));
                continue;
            }
            // Contract flights sort and count down from the window start; other bookings use
            // TripRules.DepartsUtc. A bid row appears only for an open tender the pilot bid on
            // whose close is still ahead.
            if (t.Status == TripStatus.Booked && t.IsContract)
                rows.Add(new(t.DepartureWindowStartUtc, new NextRow("IconRefresh", $"Contract flight: {route} for {t.ClientName}",
                    $"Booked: the client's ready at {t.OriginIcao} from {t.DepartureWindowStartUtc:ddd dd MMM HH:mm}Z. Start it from the Charter board, Booked.",
                    Countdown(t.DepartureWindowStartUtc, now), typeof(CharterBoardPageViewModel), "Booked", false, "Later", "Booked")));
            else if (t.Status == TripStatus.Booked)
                rows.Add(new(TripRules.DepartsUtc(t), new NextRow("IconCalendar", $"Booked: {route} for {t.ClientName}",
                    // A deadline job has no window: the pilot may roll up any time before the due time (09 doc 27).
                    t.IsDeadlineJob && t.DeadlineUtc is { } due
                        ? $"Due at {t.DestinationIcao} by {due:ddd dd MMM HH:mm}Z: start it from the Charter board, Booked, in time to fly it."
                        : $"The client's ready at {t.OriginIcao} from {t.DepartureWindowStartUtc:ddd dd MMM HH:mm}Z. Be there with the aircraft before then, and start it from the Charter board, Booked.",
                    Countdown(TripRules.DepartsUtc(t), now), typeof(CharterBoardPageViewModel), "Booked", false, "Later", "Booked")));
            else if (t.Status == TripStatus.Tendered && v.MyBid is not null && t.BidClosesUtc is { } closes && closes > now)
                rows.Add(new(closes, new NextRow("IconGavel", $"Your bid on {route}",
                    $"{t.ClientName} · {v.Bidders} bid{(v.Bidders == 1 ? "" : "s")} · closes {closes:ddd HH:mm}Z",
                    Countdown(closes, now), typeof(TendersPageViewModel), "Tenders", false)));
        }


        await contractsRead;
        rows.AddRange(contractsRows);
        await dealsRead;
        rows.AddRange(dealRows);
        foreach (var ac in await maintenanceRead)
        {
            var reg = ac.Aircraft.Registration;
            // A grounded aircraft shows only its blockers; its inspections are not listed until
            // the blockers clear.
            if (ac.FlyBlockers.Count > 0)
            {
                rows.Add(new(now, new NextRow("IconWrench", $"{reg} is grounded", string.Join(" ", ac.FlyBlockers), "now",
                    typeof(MaintenancePageViewModel), "Maintenance", true, "Later")));
            }
            else
            {
                // Of the inspections that are due or due soon, the one with the smallest ShareLeft
                // is the only one shown.
                var due = ac.Inspections.Where(i => i.IsDue || i.IsDueSoon).MinBy(i => i.ShareLeft);
                if (due is not null)
                {
                    var (at, countdown) = DueLeft(due, now);
                    rows.Add(new(at, new NextRow("IconWrench", $"{reg}: {MaintenanceRules.Name(due.Kind)} {(due.IsDue ? "due" : "due soon")}",
                        due.HoursLeft > 0 ? $"{due.HoursLeft:0} flight hours left." : "", countdown,
                        typeof(MaintenancePageViewModel), "Maintenance", due.IsDue, "Later")));
                }
            }
            if (ac.OpenSquawks.Count > 0)
            {
                // The nearest future deferral drives the row: the row sorts at it and becomes a
                // warning when it is under three days away. A deferral 2 days out warns, one 5
                // days out does not. With no future deferral, the row sorts three days ahead with
                // no countdown and no warning.
                var nearest = ac.OpenSquawks.Where(q => q.DeferUntilUtc is { } t && t > now).MinBy(q => q.DeferUntilUtc);
                rows.Add(new(nearest?.DeferUntilUtc ?? now.AddDays(3), new NextRow("IconWrench", $"{reg}: {ac.OpenSquawks.Count} open squawk{(ac.OpenSquawks.Count == 1 ? "" : "s")}",
                    nearest is null ? "" : $"\"{nearest.Title}\" must be fixed by {nearest.DeferUntilUtc:MMM d, HH:mm}Z or it grounds the aircraft.",
                    nearest?.DeferUntilUtc is { } any ? Countdown(any, now) : "", typeof(MaintenancePageViewModel), "Maintenance",
                    nearest?.DeferUntilUtc is { } overdue && (overdue - now).TotalDays < 3)));
            }
        }
        // Offers are read only when passOn is set. Any exception from that read or from building the
        // rows is discarded, and offer rows added before it stay in place.
        if (passOn is not null)
            try
            {
                foreach (var offer in await passOn.OffersAsync())
                    rows.Add(new(offer.ExpiresUtc, new NextRow("IconAirplane",
                        $"{offer.OperatorName} offers you {offer.FromIcao} → {offer.ToIcao} {offer.DepartsUtc.ToString("ddd HH:mm", System.Globalization.CultureInfo.InvariantCulture)}Z, {offer.Price.ToString("C0", Formats.Usd)}",
                        "Answer by " + offer.ExpiresUtc.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture) + "Z · " + offer.Reason,
                        Countdown(offer.ExpiresUtc, now), typeof(CharterBoardPageViewModel), "Booked", true, "Later", "Booked")));
            }
            catch (Exception) { }


        var state = await financeRead;
        // The <= test keeps overdue payments as well as those due within the next seven days.
        foreach (var loan in state.Loans.Where(l => LoanMath.HasPaymentsDue(l) && l.NextDueUtc <= now.AddDays(7)))
        {
            var lease = loan.Kind is LoanKind.Lease or LoanKind.LeaseToBuy;
            var kind = lease ? "Lease payment" : loan.Kind == LoanKind.Training ? "Training loan payment" : "Loan payment";
            // When financeOptions has DefaultAfterMissedPayments above zero, the text states the default
            // threshold for each loan kind; otherwise it gives a general line. This text is shown
            // only once a payment has been missed.
            var eta = financeOptions is { DefaultAfterMissedPayments: > 0 } o
                ? loan.Kind == LoanKind.Training
                    ? $"{loan.MissedInARow} missed in a row: each goes on the overdraft with a late fee."
                    : lease && loan.IsWeekly
                        ? $"{loan.MissedInARow} missed in a row: at {o.DefaultAfterMissedPayments}, once you owe {o.DefaultAfterMissedPayments} weeks, the lessor takes the aircraft back."
                        : $"{loan.MissedInARow} missed in a row: at {o.DefaultAfterMissedPayments} {(lease ? "the lessor takes the aircraft back" : "the bank calls the loan")}."
                : $"{loan.MissedInARow} missed in a row: the bank is watching.";
            // A payment becomes a warning once one is missed or cash is below it. Cash of 1,200
            // against a 1,500 payment warns even with none missed.
            rows.Add(new(loan.NextDueUtc, new NextRow("IconBank", kind + " " + loan.MonthlyPayment.ToString("C0", Formats.Usd),
                loan.MissedInARow > 0 ? eta : "Balance " + loan.Balance.ToString("C0", Formats.Usd) + ".",
                Countdown(loan.NextDueUtc, now), typeof(FinancePageViewModel), "Finance", loan.MissedInARow > 0 || state.Cash < loan.MonthlyPayment)));
        }
        // Negative cash adds its own warning, with the overdrawn amount shown as a positive
        // figure.
        if (state.Cash < 0)
            rows.Add(new(now, new NextRow("IconAlertCircleOutline", "Overdrawn by " + (-state.Cash).ToString("C0", Formats.Usd), "Overdraft interest is accruing.", "now", typeof(FinancePageViewModel), "Finance", true)));

        NextUp.Clear();
        FleetNext.Clear();
        Attention.Clear();
        // One pass routes each sorted row: warnings go to Attention, rows pointing at the fleet
        // trips page go to FleetNext, and the rest go to NextUp, so each list is ordered by time.
        // Warnings always read Urgent, rows without a countdown read Later, and the rest take the
        // tone of their time left.
        foreach (var (at, row) in rows.OrderByDescending(r => r.Row.IsWarning).ThenBy(r => r.At))
        {
            var final = row with { WhenTone = row.IsWarning ? "Urgent" : row.When.Length == 0 ? "Later" : Tones.Urgency(at - now) };
            (row.IsWarning ? Attention : row.Page == typeof(FleetTripsPageViewModel) ? FleetNext : NextUp).Add(final);
        }
        // HasFleetNext and HasAttention are computed from the lists, so they must be raised after
        // the refill for the view to update.
        OnPropertyChanged(nameof(HasFleetNext));
        AttentionCount = Attention.Count == 0 ? "" : $"{Attention.Count}";
        OnPropertyChanged(nameof(HasAttention));
        // An empty NextUp gets a prompt whose command navigates to the Charter board.
        NextUpEmptyView = NextUp.Count == 0 ? new("IconCalendar", "Nothing scheduled: take a Charter board job, or bid on a tender.", "Charter board",
            new RelayCommand(() => navigator.To<CharterBoardPageViewModel>())) : null;
    }

    private async Task LoadActivityAsync(DateTime now)
    {
        // The earlier last-seen stamp is read first, so items are judged against it and not
        // against the stamp this call may write.
        var lastSeen = AccountSettings.Load().LastSeenActivityUtc;
        var items = await activity.RecentAsync(30);
        Activity.Clear();
        DateOnly? seen = null;
        var today = DateOnly.FromDateTime(now);
        foreach (var a in items)
        {
            var day = DateOnly.FromDateTime(a.WhenUtc);
            // A heading is set only when an item's day differs from the one before it, so each run
            // of items from the same day gets one heading.
            var section = day == seen ? "" : day == today ? "Today" : day == today.AddDays(-1) ? "Yesterday" : day.ToString("ddd d MMM", Formats.Usd);
            seen = day;
            // Amounts render signed, as +$1,250, -$300 or $0; a null amount gives empty text and
            // counts as not positive. An item is new when it became visible after the last-seen
            // stamp, and flight items open Home with the Flights target.
            Activity.Add(new(Relative(a.WhenUtc, now),
                a.Kind switch { "money-in" => "IconCurrencyUsd", "money-out" => "IconCashMultiple", "flight" => "IconAirplane", "tender-won" or "tender-lost" => "IconGavel", "loyal-client" => "IconHeart", _ => "IconSend" }, a.Text,
                a.Amount is { } d ? d.ToString("+$#,0;-$#,0;$0", Formats.Usd) : "", a.Amount is >= 0, a.SeenFromUtc > lastSeen,
                a.Page switch { "Flight" => typeof(HomePageViewModel), "Tenders" => typeof(TendersPageViewModel), "Trip" => typeof(TripPageViewModel), "Clients" => typeof(ClientsPageViewModel), _ => typeof(LedgerPageViewModel) }, section,
                a.Text.Contains("synthetic", StringComparison.OrdinalIgnoreCase), a.Page == "Flight" ? "Flights" : null));
        }
        // The title carries the new count only when at least one item is new.
        var fresh = Activity.Count(a => a.IsNew);
        ActivityTitle = fresh > 0 ? $"Since you last looked  ·  {fresh} new" : "Activity";
        ActivityEmptyView = Activity.Count == 0 ? new("IconSend", "Nothing has happened yet. Money that moves, flights and tender results show up here.") : null;
        // Opening Home is what "seen" means here: nothing else promises to come back to this list.
        if (AppPresence.Level != 0) return;
        // Settings are loaded again, so the save starts from the stored settings rather than from
        // the copy read at the top.
        var account = AccountSettings.Load();
        account.LastSeenActivityUtc = now;
        account.Save();
    }

    /// <summary>
    /// An inspection that is due maps to now and "now". One that is not due but is due by date,
    /// with a DueUtc, maps to that time and its countdown. Otherwise it sorts a week ahead with an
    /// hours label, so 12.4 hours left reads "12 h".
    /// </summary>
    internal static (DateTime At, string Label) DueLeft(BelveRo.Core.Maintenance.InspectionStatus due, DateTime now)
    {
        if (!due.IsDue)
            return due.ByDate && due.DueUtc is { } t ? (t, Countdown(t, now)) : (now.AddDays(7), $"{due.HoursLeft:0} h");
        return (now, "now");
    }

    internal static string Countdown(DateTime at, DateTime now) => ViewText.Countdown(at, now);

    /// <summary>
    /// Each step floors the elapsed time: 90 minutes gives "1 h ago", 30 hours gives "1 d ago", and
    /// from 7 days on the date is shown as month and day.
    /// </summary>
    internal static string Relative(DateTime at, DateTime now)
    {
        var since = now - at;
        return since.TotalMinutes < 1 ? "just now"
            : since.TotalHours < 1 ? $"{Math.Floor(since.TotalMinutes):0} min ago"
            : since.TotalHours < 24 ? $"{Math.Floor(since.TotalHours):0} h ago"
            : since.TotalDays < 7 ? $"{Math.Floor(since.TotalDays):0} d ago"
            : at.ToString("MMM d", Formats.Usd);
    }

    private static bool DeskShowsTheLeg => true;

    /// <summary>Needs Attention: only what is on fire. The title carries the count (09 doc 19) and the span collapses when there is nothing.</summary>
    public ObservableCollection<NextRow> Attention { get; } = [];
    public bool HasAttention => Attention.Count > 0;
    public string AttentionEmpty
    {
        // The wording depends on whether the next flight has a check in the Warn or Bad tone,
        // since those are shown on its card and not here.
        get => NextFlight is { } flight && flight.Checks.Any(c => c.Tone is "Warn" or "Bad")
            ? "Nothing else: the next flight's checks are on its card."
            : "Nothing needs you now.";
    }
    /// <summary>One line per aircraft the pilot can read at a glance (07 doc 9): this is about the machine, not a trip's lifecycle page.</summary>
    public ObservableCollection<FleetNowRow> FleetNow { get; } = [];
    public bool HasFleetNow => FleetNow.Count > 0;
    public ObservableCollection<AirportToday> AirportsToday { get; } = [];
    public bool HasAirportsToday => AirportsToday.Count > 0;
}
