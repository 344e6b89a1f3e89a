using BelveRo.Core.Airports;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// Every action a button on the trip card can take — what the server must perform, the same on
/// whichever side it runs. <see cref="OnlineTripService"/> calls the server for each;
/// <see cref="LocalTripService"/> performs it here.
/// </summary>
public interface ITripService
{
 ///The link to the trip's printed SimBrief plan — read-only, called on a client.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<string> SimBriefLinkAsync(CancellationToken ct = default);

 ///Give the next leg a flight number — the client's word for it, kept to hand the client back.
 [Online(OnlineRun.Server, null)]
 Task<string> SetNextLegFlightNumberAsync(string flightNumber, CancellationToken ct = default);

 ///File an arrival stand a player client picked, after the ground crew ran checks on the server —
 /// so the plan the crew walks is the trip's record, not the text the device sends. Refused if the
 /// airport is unknown or the checks lift a blocking advisory nobody has waived.
 [Online(OnlineRun.Server, null, Device = true)]
 Task<string> SetArrivalStandAsync(Guid legId, ChosenStand stand, CancellationToken ct = default);

 ///Assess the OFP with the ground crew's AI Dispatcher before it's filed — read-only. Null when
 /// there's nothing to ask (no active leg) or the crew is off; otherwise the crew's call, which
 /// for a petitioned plan is the county's: the ramp-staged one over a benign advisory, the
 /// lawful one under a welcomed block.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<(TripLeg Leg, OfpCheck Check)?> CheckOfpAsync(OfpSummary ofp, CancellationToken ct = default);

 ///Assess the aircraft's readiness — servicing, service state, what's owed — staged for display:
 /// the ground-crew's call on a player's aircraft, else the charter line's sheet. Read-only.
 [Online(OnlineRun.Server, null, ReadOnly = true, Device = true)]
 Task<AircraftReadiness?> ReadinessAsync(double? rampFuelLb = null, CancellationToken ct = default);

 ///Put the first officer in the right seat and settle the two-person pay. No-op if a
 /// captain is already loaded or no aircraft is chosen. Returns fit flag plus a human-readable
 /// status string the trip card shows on the button (e.g. "Welcome aboard" or "Check bags: …").
 [Online(OnlineRun.Server, null)]
 Task<(bool Ok, string Message)> SetFirstOfficerAsync(CancellationToken ct = default);

 ///Put a qualified captain from the crew roster in the right seat instead of the first officer —
 /// settling the relief pilot's cut at the company pay split. First Officer boarded? He's
 /// replaced. Returns fit flag plus a status string.
 [Online(OnlineRun.Server, null)]
 Task<(bool Ok, string Message)> SetReliefPilotAsync(CancellationToken ct = default);

 ///The qualified captains benched on the crew roster for this plane (excludes the First Officer).
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<ReliefSeatView>> ReliefPilotsAsync(CancellationToken ct = default);

 ///Dispatch the OFP: file it (player aircraft), put the leg's trip in flight, and hand back the
 /// SimBrief filing and dispatcher checks. Null when there's nothing to dispatch.
 ///<paramref name="fillToPlan"/> tops up the fuel tanks before the plan is wired in or filed —
 /// the default true, the dispatcher's way. It's off for the automatic recalculations the old
 /// shell ran while still on the ground: the pilots fuel the plane themselves, on the ramp, and
 /// what a recalc files is fuel already in the tanks. The crew memory pilot ignores the option —
 /// a Player client pilots its aircraft through the shell, and that sets this off.
 [Online(OnlineRun.Server, null)]
 Task<OfpCheck> DispatchAsync(OfpSummary ofp, CancellationToken ct = default, bool fillToPlan = true);

 ///Block the trip off at its boarding stand — the doors close — stamping the departure.
 [Online(OnlineRun.Skip, null)]
 Task BlockedOutAsync(Guid aircraftId, double latitude, double longitude, DateTime blockOutUtc,
  CancellationToken ct = default, Guid? sessionId = null);

 ///Fly the player's checkride for the current leg — the pilots' own flight from the boarding
 /// stand to the arrival stand — recorded to a finished log, which is applied here.
 [Online(OnlineRun.Skip, null)]
 Task ApplyCheckrideFlightAsync(Guid flightLogId, CancellationToken ct = default);

 ///Slip any shell trip out of flight — the pilots' checkride recording showed the trip — so
 /// the card sits on "Start simulating flight" rather than "Land at …". Asynchronous on the
 /// server, which marks the still-in-flight trips in place.
 [Online(OnlineRun.Skip, null)]
 Task ClearInFlightMarksAsync(CancellationToken ct = default);

 ///Complete the current leg — the dashboard's final button: close the server session and the
 /// trip's accrual, mark the trip completed, and hand the client back a summary of it.
 [Online(OnlineRun.NotOnline, "A flight is applied to the trip by its session on the server.")]
 Task<LegCompletion> CompleteLegAsync(Guid flightLogId, CancellationToken ct = default);

 ///Settle a trip the pilots have diverted and landed somewhere the client chose.
 [Online(OnlineRun.Server, null)]
 Task<TripSettlement> DecideAsync(DiversionChoice choice, CancellationToken ct = default);

 ///Settle the active trip as Cancelled — the mission's abort path, for a leg the plane couldn't fly.
 [Online(OnlineRun.Server, null)]
 Task<TripSettlement> CancelAsync(CancellationToken ct = default);

 ///The next card to surface for the active trip's current stop — or null if nothing's pending here.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<HappeningCard?> HappeningAsync(CancellationToken ct = default);

 ///Record a happening choice and apply its consequence — trip effects and gameflags. Soft
 /// refusals (can't afford it) come back inside the result rather than throwing.
 [Online(OnlineRun.Server, null)]
 Task<HappeningResult> DecideHappeningAsync(Guid happeningId, HappeningChoice choice, CancellationToken ct = default);

 ///Who's on board with a late word still owed — null when everyone checks out.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<LateCard?> LateCardAsync(Guid? tripId = null, CancellationToken ct = default);

 ///Who's board-wide owed a late word, across every active trip — the alert strip.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<LateAlert>> LateAlertsAsync(CancellationToken ct = default);

 ///File the operator's late word: set the pickup's new time and the standing remedy, and spend
 /// any goodwill cost out of the pax's record. askMove marks they're being asked to shift their
 /// trip rather than be moved around it.
 [Online(OnlineRun.Server, null)]
 Task<LateNoticeResult> SendLateNoticeAsync(Guid tripId, int stop, DateTime announcedUtc, string remedy,
  bool askMove = false, CancellationToken ct = default);

 ///Who still wants a reply, on every active trip — null when none does. Read-only; the shell
 /// calls on a client and also walks it while pilots are in the plane.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<ConfirmationView?> ConfirmationAsync(Guid? tripId = null, CancellationToken ct = default);

 ///Send the pax's boarding pass — confirmation number, TSA form, and a secret. The line stamps
 /// the booking v1-raw, and the desk's fob for that pass goes with it.
 [Online(OnlineRun.Server, null)]
 Task<ConfirmResult> SendConfirmationAsync(Guid tripId, CancellationToken ct = default);

 ///Who's on error with a client right now, across every active trip — null when nothing's held
 /// up. Read-only; the shell calls on a client and also walks it while pilots are in the plane.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<AssistantCard?> AssistantAsync(Guid clientId, Guid? tripId = null, CancellationToken ct = default);

 ///Answer a client's mail-back: the two picks over Help, the repair, the facility swap, the
 /// button prices, or the late-flight call.
 [Online(OnlineRun.Server, null)]
 Task<AssistantResult> SendToAssistantAsync(Guid clientId, string action, string? answer = null,
  decimal? price = null, Guid? tripId = null, CancellationToken ct = default);

 ///The dispatcher's call on a client's request to fly through a Level 1 or 2 weather event —
 /// granted at the county's rates if it scrubs here. Null when this rider isn't refused; the
 /// whole weather package is off and the refusal later is straight.
 [Online(OnlineRun.Server, null)]
 Task<WaiverResult> DeclareWeatherAsync(WeatherDeclaration kind, CancellationToken ct = default);

 ///Cancel a confirmed booking before pickup (charter only), applying the cancellation fee.
 [Online(OnlineRun.Server, null)]
 Task<TripSettlement> CancelBookingAsync(Guid tripId, CancellationToken ct = default);

 ///Move a confirmed booking to another bookable company aircraft (charter only); returns any relief-pilot changes.
 [Online(OnlineRun.Server, null)]
 Task<IReadOnlyList<string>> MoveToAircraftAsync(Guid tripId, Guid aircraftId, CancellationToken ct = default);

 ///Waive a cancel fee — the desk's raise the client asked over (the mail-back, the Will call, or
 /// the confirmation's refused secret). The rep's fob prints with the waiver.
 [Online(OnlineRun.Server, null)]
 Task<string> WaiveCancelFeeAsync(Guid tripId, CancellationToken ct = default);

 ///Mark a confirmed charter trip no-show if the empty-leg plane left without you.
 [Online(OnlineRun.Server, null)]
 Task<TripSettlement> CheckNoShowAsync(CancellationToken ct = default);

 ///The mid-leg fuel stop the charter plan recommends — null when the leg's fine as it stands.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<FuelStopChoice?> FuelStopChoiceAsync(CancellationToken ct = default);

 ///Add a picked fuel stop (ICAO) into the current leg of the player's flight plan and rebuild legs.
 [Online(OnlineRun.Server, null)]
 Task<IReadOnlyList<string>> AddFuelStopAsync(Guid legId, string stopIcao, CancellationToken ct = default);

 ///The stop slots for a charter trip's flight plan — the empties and the filled ones both, in
 /// flown order. Read-only; the card renders these rows.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<FuelStopSlot>> FuelStopSlotsAsync(Guid tripId, CancellationToken ct = default);

 ///Candidates for one stop slot — filtered by what the stop is FOR, so nothing offered is silly.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<FuelStopCandidate>> FuelStopCandidatesAsync(Guid tripId, int index,
  string query, CancellationToken ct = default);

 ///Set one flight plan's stop slot by ICAO — the dispatcher's name, never its place.
 [Online(OnlineRun.Server, null)]
 Task<FuelStopPickResult> SetFuelStopAsync(Guid tripId, int index, string icao, CancellationToken ct = default);

 ///The trip the shell is flying right now — for the live cards (weather beacon, error block,
 /// squawks) and the start-flight gate. Null when nothing is in flight.
 [Online(OnlineRun.Server, null, ReadOnly = true, Device = true)]
 Task<Trip?> GetActiveTripAsync(CancellationToken ct = default);

 ///The most recent trips, newest first — the history view.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<Trip>> RecentTripsAsync(int count, CancellationToken ct = default);

 ///Accept the pending charter job: pick the cheapest lane, price it, file the Flight Plan and book.
 [Online(OnlineRun.Server, null)]
 Task<AcceptResult> AcceptAsync(Guid tripId, CancellationToken ct = default);

 ///Reserve a booking without flying — list it as booked and run its gates (charter only).
 [Online(OnlineRun.Server, null)]
 Task<AcceptResult> BookAsync(Guid tripId, CancellationToken ct = default);

 ///The fixed terms of a booking office to take — the board rebuilds on restart, so the client
 /// refetches them rather than keep them.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<BookingTerms?> BookingTermsAsync(Guid jobId, CancellationToken ct = default);

 ///Move yesterday's work back to the board for a reviewer's look — the dev loop's send-back.
 [Online(OnlineRun.Server, null)]
 Task<SendBackResult> SendBackToBookingsAsync(CancellationToken ct = default);

 ///The ideas on the board, for reviewing: airline jobs, null charters, and battle offices.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<BookingView>> BookingsAsync(CancellationToken ct = default);

 ///Book an empty-leg ferry repositioning the player's metal between airports: plans the mission,
 /// currency/facility-checks it, lists it as booked, and the aircraft's course appears.
 [Online(OnlineRun.Server, null)]
 Task<AcceptResult> CreateFerryAsync(string toIcao, CancellationToken ct = default);

 ///Who's on approved-traveler roster for the active trip, with the seat each holds on the
 /// current leg — read-only.
 [Online(OnlineRun.Server, null, ReadOnly = true)]
 Task<IReadOnlyList<LegRiders>> RidersAsync(CancellationToken ct = default);

 ///Seat the chosen passengers on the current leg — the cabin's own roster, which the ground
 /// crew asks each leg. Named over any room or currency fit.
 [Online(OnlineRun.Server, null)]
 Task<IReadOnlyList<string>> SetRidersAsync(Guid legId, IReadOnlyList<Guid> crewIds, CancellationToken ct = default);
}
