/*
 * Builds the ordered list of cockpit buttons for an open flight from an EfbActionInputs record of
 * flags, the current time and the tracking, reputation and inflight options. Each button carries
 * an id, a label, the question asked before it acts, optional choices and a note from
 * EfbActionNotes. The checks run one after another and nothing is sorted, so the returned order is
 * always start, complete, restore, discard, plan and dispatch, weather, late call, announce, then
 * the cabin buttons. Message turns a happening card into a button whose choices get confirms from
 * AnswerQuestion. RestoreQuestion and Describe word a SimSample snapshot in the ViewText.Usd
 * culture.
 */
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Inflight;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

/// <summary>The cockpit's buttons: what the phone offers a pilot to do with an open flight, given what
/// they can see, and the words each one asks first. The turbulence announcement's "when to use it"
/// (before the bumps, not after) lives in the structure, not in the rule's code.</summary>
public static class EfbActions
{
    /// <summary>
    /// These ids are shared as constants. Other buttons use inline ids such as "start", "announce"
    /// or "sign-on".
    /// </summary>
    public const string Restore = "restore";
    public const string Discard = "discard";
    public const string DeclareDelay = "declare-delay";
    public const string DeclareDiversion = "declare-diversion";
    public const string DiscardQuestion = "Discard the unfinished flight? Before touchdown it's aborted and counts as never having departed; after touchdown it's saved as landed where it was.";

    /// <summary>
    /// Every check is independent, so any mix of buttons can appear together, and the list is empty
    /// when no flag holds.
    /// </summary>
    public static IReadOnlyList<EfbAction> Of(
        EfbActionInputs i,
        DateTime nowUtc,
        TrackingOptions tracking,
        ReputationOptions reputation,
        InflightOptions inflight)
    {
        var actions = new List<EfbAction>();
        if (i.CanStart)
        {
            // With a checkride booked, the start button carries two choices, "checkride" and
            // "company", so the pilot picks how the flight counts. Otherwise it is a plain
            // question with null choices.
            actions.Add(i.CheckrideBooked
                ? new EfbAction("start", "Start tracking", "A checkride is booked: fly this as the checkride, or as a company flight?",
                    [new EfbChoice("checkride", "Checkride"), new EfbChoice("company", "Company flight")], EfbActionNotes.Start)
                : new EfbAction("start", "Start tracking", "Start tracking this flight now?", null, EfbActionNotes.Start));
        }
        if (i.CanComplete)
            actions.Add(new EfbAction("complete", "Complete the flight", "Complete the flight now? It's saved and settled as it stands.",
                null, EfbActionNotes.Complete));
        if (i.RestoreTo is { } s)
            actions.Add(new EfbAction(Restore, "Restore the aircraft", RestoreQuestion(s), null, EfbActionNotes.Restore));
        if (i.CanDiscard)
            actions.Add(new EfbAction(Discard, "Discard the flight", DiscardQuestion, null, EfbActionNotes.Discard));
        // The positional pattern needs Leg to be non-null and splits it into has-plan, refit and
        // checkable. Plan and dispatch buttons appear only at the desk with a leg.
        if (i.OnDesk && i.Leg is (var hasPlan, var refit, var checkable))
        {
            // Fetch appears when there is no plan or a refit is flagged. With no plan the label is
            // "Fetch the SimBrief plan"; with a plan plus refit it is "Fetch a new plan".
            if (!hasPlan || refit)
                actions.Add(new EfbAction("fetch-plan", hasPlan ? "Fetch a new plan" : "Fetch the SimBrief plan",
                    "Fetch your latest SimBrief plan for this leg and have it checked?", null, EfbActionNotes.FetchPlan));
            if (checkable)
                actions.Add(new EfbAction("dispatch", "Dispatch the leg",
                    "Dispatch the leg with the plan checked? Its fuel is ordered as the Trip page orders it.", null, EfbActionNotes.Dispatch));
        }
        // Both weather declarations pass an empty note rather than an EfbActionNotes entry.
        if (i.DeclareDelay)
            actions.Add(new EfbAction(DeclareDelay, "Declare weather delay",
                "Declare a weather delay? If the METAR shows IFR or worse, or storms, the no-show limit moves back.",
                null, ""));
        if (i.DeclareDiversion)
            actions.Add(new EfbAction(DeclareDiversion, "Declare weather diversion",
                "Declare a weather diversion? If the destination's METAR shows IFR or worse, or storms, the diversion isn't penalised.",
                null, ""));
        // Both tests must hold: LateCallStatus must report Available, and the Late record must
        // have its own Late member set. The status's note becomes the button's note.
        if (MidFlightActions.LateCallStatus(i.Late, i.Airborne, nowUtc) is { State: ActionState.Available } late
            && i.Late is { Late: { } lateWith } a)
        {
            // The time in the question is DefaultUtc when present, else the forecast arrival,
            // written through MidFlightActions.Zulu.
            actions.Add(new EfbAction("late-call", "Tell them we're late",
                $"Tell {a.TellName} that {a.ClientName} lands at {lateWith.ToIcao} by {MidFlightActions.Zulu(a.DefaultUtc ?? lateWith.ForecastUtc)}? {a.LeadName}: the earlier, the better they take it.",
                null, late.Note));
        }
        // The announce button needs a non-null CallsLeft above zero, an airborne flight and a
        // positive covered-minutes option.
        if (i is { CallsLeft: { } left } && i.Airborne && left > 0 && tracking.AnnouncementCoversMinutes > 0)
        {
            // The clamp keeps softening in 0..1 before it is worded. For example, 1 becomes "don't
            // count", 0.5 becomes "count for half", and 0.25 becomes (1 − 0.25) × 100 = 75, so
            // "count for 75%". A value of 0 becomes "count as they are".
            var soften = Math.Clamp(reputation.Comfort.WarnedRideSoftening, 0, 1);
            var kept = soften >= 0.999 ? "don't count"
                : Math.Abs(soften - 0.5) < 0.001 ? "count for half"
                : soften > 0 ? $"count for {Math.Round((1 - soften) * 100).ToString("0", ViewText.Usd)}%"
                : "count as they are";
            // The seatbelt sentence is appended only when a cabin exists and its sign is off,
            // since announcing turns it on.
            actions.Add(new EfbAction("announce", "Announce turbulence",
                $"Tell the passengers to expect turbulence? For the next {tracking.AnnouncementCoversMinutes:0} minutes the bumps {kept} on their rating."
                + (i.Cabin is { SignOff: true } ? " The seatbelt sign goes on." : ""),
                null, EfbActionNotes.Announce(left, tracking.AnnouncementsPerFlight)));
        }
        // The cabin buttons need cabin state. Exactly one of sign-on and sign-off is always added,
        // the opposite of the sign's current state.
        if (i.Cabin is { } cab)
        {
            actions.Add(cab.SignOff
                ? new EfbAction("sign-on", "Seatbelt sign on", "Turn the seatbelt sign on? A service pauses while it's on.", null, EfbActionNotes.SignOn)
                : new EfbAction("sign-off", "Seatbelt sign off", "Turn the seatbelt sign off? The passengers can move about and be served; in rough air or while taxiing it costs.",
                    null, EfbActionNotes.SignOff));
            // Drinks are offered until they are over, except while drinks are already being
            // served. The note depends on whether the leg has an attendant.
            if (!cab.DrinksOver && cab.Serving != InflightServing.Drinks)
                actions.Add(new EfbAction("serve-drinks", "Serve drinks",
                    $"Start drinks? {inflight.DrinksMinutes:0} minutes of cruise with the sign off, finished before the descent.", null, EfbActionNotes.Drinks(cab.Leg.Attendant)));
            // The meal needs booked catering that InflightRules.CanServeMeal accepts for the leg's
            // galley. It is hidden once the meal is over or while it is being served.
            if (!cab.MealOver && cab.Serving != InflightServing.Meal
                && cab.Leg.Catering is { } c && InflightRules.CanServeMeal(c, cab.Leg.Galley))
            {
                // The minutes quoted depend on the catering level, the passenger count and the
                // inflight options.
                var mins = InflightRules.RequiredMinutes(InflightServing.Meal, c, cab.Leg.Pax, inflight);
                actions.Add(new EfbAction("serve-meal", "Serve the meal",
                    $"Start the meal? {mins:0} minutes of cruise with the sign off, finished before the descent.", null, EfbActionNotes.Meal(c)));
            }
            // The descent call is offered once per leg, and only while the cabin reports airborne.
            if (!cab.DescentCalled && cab.Airborne)
                actions.Add(new EfbAction("call-descent", "Starting our descent",
                    $"Tell the passengers you're starting the descent? It counts if the descent begins within {inflight.DescentCallBeforeMinutes:0} minutes.",
                    null, EfbActionNotes.Descent));
        }
        return actions;
    }

    /// <summary>A happening's card, as one the pilot answers: dismiss is no action at all (the phone
    /// won't send one). Accept/Decline speak to it; a rewrite's Decline asks a confirm first.</summary>
    public static EfbAction? Message(HappeningCard card) =>
        card is null ? null : new("client-message", card.Title, string.IsNullOrEmpty(card.Text) ? card.Title : card.Text,
            [.. card.Options.Select(o => new EfbChoice(o.Choice.ToString(), o.Label, o.Effect, AnswerQuestion(card, o)))], "", card.Id.ToString());

    /// <summary>
    /// Only two answers get a confirm, each appended to the option's effect text: accepting a
    /// no-show ("Leave without them?"), and declining a card kind that RerouteRules.Rewrites flags
    /// ("Take it?"). Every other option returns null and is sent without a question.
    /// </summary>
    public static string? AnswerQuestion(HappeningCard card, HappeningOption option)
    {
        if (card.Kind == HappeningKind.ClientLate && (option.Choice == HappeningChoice.Accept))
            return option.Effect + " Leave without them?";
        return RerouteRules.Rewrites(card.Kind) && option.Choice == HappeningChoice.Decline
            ? option.Effect + " Take it?"
            : null;
    }

    /// <summary>The restore button's question, with the snapshot measured (the pilot sees the numbers).</summary>
    public static string RestoreQuestion(SimSample s) =>
        $"Move the aircraft back to where the flight was interrupted? {Describe(s)}. "
        + (s.OnGround ? "" : "Have the same aircraft loaded with engines running; the sim will put it in the air at that speed. ")
        + "Autopilot, avionics and the flight plan aren't restored.";

    /// <summary>
    /// string.Create with ViewText.Usd fixes separators and grouping whatever the machine culture.
    /// Coordinates get four decimals, altitude and fuel are grouped whole numbers, and the flaps
    /// handle is shown as a percentage with no decimals. "on the ground" is added only when
    /// OnGround.
    /// </summary>
    public static string Describe(SimSample s) => string.Create(ViewText.Usd,
        $"{s.Latitude:F4}, {s.Longitude:F4}, {s.AltitudeFt:N0} ft{(s.OnGround ? " on the ground" : "")}, heading {s.HeadingTrueDeg:F0}°T, IAS {s.IndicatedAirspeedKt:N0} kt, "
        + $"fuel {s.FuelLb:N0} lb, gear {(s.GearDown ? "down" : "up")}, flaps {s.FlapsHandle:P0}");
}
