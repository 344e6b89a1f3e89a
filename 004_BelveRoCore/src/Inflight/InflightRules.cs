/*
 * Scores the cabin work of one leg and reconciles the client's cabin log with the replay. Score
 * turns the leg's facts into credit, penalty, notes and itemised lines. Drinks and the meal go
 * through one local Service routine, which uses RequiredMinutes and CanServeMeal. After that come
 * the descent call, a cap on credit, and then the seatbelt-sign charges. Settle rewrites the
 * client log in place from the replay, and Served clamps the client's served minutes to the
 * replay's. DescentStart finds the start of the descent by walking the phase list backwards from
 * the landing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Inflight;

/// <summary>Pure scoring for the work done in the cabin, separate from the landing.</summary>
public static class InflightRules
{
    /// <summary>
    /// Invariant culture keeps the numbers in notes formatted the same whatever the machine's
    /// locale.
    /// </summary>
    static CultureInfo Inv => CultureInfo.InvariantCulture;

    /// <summary>Whether this class of aircraft is staffed with a cabin attendant; otherwise the
    /// pilot looks after the passengers.</summary>
    public static bool HasAttendant(AircraftType type, InflightOptions o)
        => type is not null && o.AttendantClasses.Contains(ClassProfiles.RateKey(type.Class), StringComparer.OrdinalIgnoreCase);

    /// <summary>Whether the booking can provide that meal: a light meal always can; hot or full
    /// need a galley.</summary>
    public static bool CanServeMeal(CateringLevel? catering, bool galley)
        => catering == CateringLevel.Light || (catering is not null && galley);

    /// <summary>The work, in minutes, of serving drinks or a meal in full. A meal grows with the
    /// passengers beyond the first few boarded for the leg.</summary>
    public static double RequiredMinutes(InflightServing kind, CateringLevel? catering, int pax, InflightOptions o)
    {
        // Drinks ignore catering and passengers, and any kind that is neither Meal nor Drinks
        // needs no minutes.
        if (kind != InflightServing.Meal) return kind == InflightServing.Drinks ? o.DrinksMinutes : 0;
        var basic = catering switch
        {
            CateringLevel.Light => o.LightMealMinutes,
            CateringLevel.Hot => o.HotMealMinutes,
            CateringLevel.Full => o.FullMealMinutes,
            _ => 0
        };
        // With 10 passengers, 4 included and 1.5 minutes for each extra one, 9 minutes are added.
        // Fewer passengers than included add nothing, and unknown catering adds nothing at all.
        return basic + (catering is null ? 0 : Math.Max(0, pax - o.MealPassengersIncluded) * o.PerExtraPassengerMinutes);
    }

    /// <summary>The minutes covered by the service clock, each span cut off at <paramref name="until"/>
    /// when that is given.</summary>
    public static double ServedMinutes(IEnumerable<ClockSpan> clock, DateTime? until = null)
        => clock.Sum(span => Math.Max(0, (((until is { } to && to < span.To) ? to : span.To) - span.From).TotalMinutes));

    /// <summary>The moment the descent began: from the landing the phases are walked back
    /// through level descent into the cruise.</summary>
    public static DateTime? DescentStart(IReadOnlyList<PhaseChange> phases, DateTime landingUtc, double levelOffMinutes)
    {
        // Landed phases and any phase change after the landing are dropped, so the walk starts at
        // the last airborne phase.
        var through = phases.Where(p => p.WallUtc <= landingUtc && p.Phase != FlightPhase.Landed).ToList();
        DateTime? start = null;
        // Descent and approach phases keep moving the start earlier. A cruise or climb shorter
        // than levelOffMinutes counts as a brief level-off and is walked through. Anything else,
        // or a last phase that is not descent, ends the walk. Example: Cruise 10:00, Descent
        // 11:00, Cruise 11:05, Descent 11:08, landing 11:30, level-off 5 min. The 3-minute cruise
        // is crossed and the 60-minute one stops the walk, giving 11:00.
        for (var i = through.Count - 1; i >= 0; i--)
        {
            var phase = through[i];
            // A phase lasts until the next phase change, or until the landing for the last one.
            var until = i + 1 < through.Count ? through[i + 1].WallUtc : landingUtc;
            if (phase.Phase is FlightPhase.Descent or FlightPhase.Approach)
            {
                start = phase.WallUtc;
                continue;
            }
            if (start is null || phase.Phase is not (FlightPhase.Cruise or FlightPhase.Climb)) break;
            if ((until - phase.WallUtc).TotalMinutes >= levelOffMinutes) break;
        }
        return start;
    }

    /// <summary>The work of the cabin across the leg. <paramref name="live"/> keeps the notes while the cabin is
    /// still under way (the flight summary, where the service has not been decided); Settle with the complete replay.</summary>
    public static InflightScore Score(InflightFacts f, InflightLeg leg, InflightOptions o, bool live = false)
    {
        // Disabled scoring or a leg with no cabin activity yields the empty score.
        if (!o.Enabled || f.Untouched) return InflightScore.None;

        var items = new List<InflightItem>();
        var served = new List<string>();
        var penalties = new List<string>();
        double credit = 0, penalty = 0;

        // A self-serve leg hands the trolley to the passengers: less work than a service run left
        // for the attendant, but not none at all. Without an attendant it is all the pilot can do.
        var share = leg.Attendant ? 1.0 : Math.Clamp(o.SelfServeShare, 0, 1);

        // Null minutes mean the service never began, so no line is added. An impossible service
        // scores zero. A spill outranks any minutes served. A finished service earns full times
        // share, listed as a negative amount. With SelfServeShare 0.5 and a credit of 4, the
        // service earns 2. An unfinished one is only noted while live; otherwise it is charged as
        // cut short.
        void Service(string name, string what, double? minutes, bool spilled, double required, double full, bool possible)
        {
            if (minutes is not { } done) return;
            if (!possible) { items.Add(new(name, "nothing booked it could serve", 0)); return; }
            if (spilled)
            {
                penalty += o.SpillPenalty;
                items.Add(new(name, "spilled in the turbulence", o.SpillPenalty));
                penalties.Add($"{what} spilled in the turbulence");
                return;
            }
            // The 0.01 margin absorbs the two-decimal rounding that Served applies to settled
            // minutes.
            if (done >= required - 0.01)
            {
                var value = full * share;
                credit += value;
                items.Add(new(name, leg.Attendant ? "served at cruise" : "the passengers helped themselves at cruise", -value));
                served.Add(what);
            }
            else if (live)
                items.Add(new(name, string.Create(Inv, $"under way: {done:0} of {required:0} min"), 0));
            else
            {
                penalty += o.CutShortPenalty;
                items.Add(new(name, string.Create(Inv, $"cut short for the descent ({done:0} of {required:0} min)"), o.CutShortPenalty));
                penalties.Add($"{what} cut short for the descent");
            }
        }

        // Drinks are always possible, and with null catering their requirement is just
        // DrinksMinutes.
        Service("Drinks", "drinks", f.DrinksServedMinutes, f.DrinksSpilled,
            RequiredMinutes(InflightServing.Drinks, null, leg.Pax, o), o.DrinksCredit, true);
        Service("The meal", MealWords(leg.Catering), f.MealServedMinutes, f.MealSpilled,
            RequiredMinutes(InflightServing.Meal, leg.Catering, leg.Pax, o), o.MealCredit, CanServeMeal(leg.Catering, leg.Galley));

        var notes = new List<string>();
        if (served.Count > 0) notes.Add(string.Join(" and ", served) + " " + (leg.Attendant ? "served at cruise" : "for the passengers to help themselves at cruise"));

        if (f.DescentCallMinutes is { } call)
        {
            // The call's minutes are relative to the descent start, negative before it. With 5
            // minutes allowed before and 3 after, a call at -4 earns credit, while one at -6 is
            // noted as too early and scores nothing.
            if (call >= -o.DescentCallBeforeMinutes && call <= o.DescentCallAfterMinutes)
            {
                credit += o.DescentCallCredit;
                items.Add(new("Descent call", "made in time", -o.DescentCallCredit));
                notes.Add("told when to expect the landing");
            }
            else
                items.Add(new("Descent call", call < 0 ? string.Create(Inv, $"too early: {-call:0} min before the descent") : string.Create(Inv, $"too late: {call:0} min into the descent"), 0));
        }

        // The cap comes after every credit and before any penalty, so penalties are never capped.
        // A negative MaxCredit caps credit at zero.
        credit = Math.Min(credit, Math.Max(0, o.MaxCredit));

        // The extra > 0 test stops a zero threshold from charging for zero seconds.
        if (f.SignOffRoughSeconds >= o.RoughNoticedSeconds && f.SignOffRoughSeconds > 0)
        {
            // At 2 per minute, 90 seconds cost 3, but never more than SignOffRoughMax.
            var charge = Math.Min(o.SignOffRoughMax, o.SignOffRoughPerMinute * f.SignOffRoughSeconds / 60);
            penalty += charge;
            items.Add(new("Seatbelt sign", $"off in rough air for {Duration(f.SignOffRoughSeconds)}", charge));
            penalties.Add($"{Duration(f.SignOffRoughSeconds)} of turbulence with the seatbelt sign off");
        }

        // Takeoff and landing each cost the same flat amount, so both together cost it twice.
        var soft = new[] { (f.SignOffAtTakeoff, "the taxi out or the takeoff"), (f.SignOffAtLanding, "the landing or the taxi in") }
            .Where(x => x.Item1).Select(x => x.Item2).ToList();
        if (soft.Count > 0)
        {
            penalty += o.SignOffTakeoffLanding * soft.Count;
            foreach (var p in soft) items.Add(new("Seatbelt sign", $"off for {p}", o.SignOffTakeoffLanding));
            penalties.Add("the seatbelt sign off " + string.Join(" and ", soft.Select(p => $"for {p}")));
        }

        // Totals are rounded to three decimals, and empty notes or penalty text become null.
        return new(Math.Round(credit, 3), notes.Count > 0 ? string.Join(", ", notes) : null,
            Math.Round(penalty, 3), penalties.Count > 0 ? string.Join(", ", penalties) : null, items);
    }

    /// <summary>Cabin work settles at the landing with the complete replay in hand: the replay's seatbelt
    /// changes and descent call stand, the client's served minutes count only up to the replay's plus a
    /// tolerance, and the announcements and ride warning take the lower of the two.</summary>
    public static void Settle(FlightLog client, FlightLog replay, InflightOptions o)
    {
        // The rough-air seconds and the takeoff and landing flags keep the worse of the two logs,
        // so the client cannot lower them.
        client.CabinSignOffRoughSeconds = Math.Max(client.CabinSignOffRoughSeconds, replay.CabinSignOffRoughSeconds);
        client.CabinSignOffAtTakeoff |= replay.CabinSignOffAtTakeoff;
        client.CabinSignOffAtLanding |= replay.CabinSignOffAtLanding;
        // Sign changes and the descent call are taken from the replay alone, replacing whatever
        // the client sent.
        client.CabinSignChanges = replay.CabinSignChanges;
        client.DrinksServedMinutes = Served(client.DrinksServedMinutes, replay.DrinksServedMinutes, o);
        client.MealServedMinutes = Served(client.MealServedMinutes, replay.MealServedMinutes, o);
        client.DrinksSpilled |= replay.DrinksSpilled;
        client.MealSpilled |= replay.MealSpilled;
        client.DescentCallMinutes = replay.DescentCallMinutes;
        // Announcements must be settled before the ride warning, which reads the lowered count.
        client.PassengerAnnouncements = Math.Min(client.PassengerAnnouncements, replay.PassengerAnnouncements);
        // With no announcements left, a reported share drops to 0 and a null share stays null.
        // Otherwise the lower of two shares is kept, or else the replay's share, so a client share
        // without a replay share becomes null.
        client.RideWarnedShare = client.PassengerAnnouncements == 0
            ? client.RideWarnedShare is null ? null : 0
            : client.RideWarnedShare is { } pilot && replay.RideWarnedShare is { } watched ? Math.Min(pilot, watched)
            : replay.RideWarnedShare;
    }

    /// <summary>
    /// No replay minutes means null, even when the client reported some. If the client reported
    /// none, the replay's minutes stand. Otherwise the client's minutes are capped: 14 reported
    /// against 10 replayed with a tolerance of 2 settle at 12.
    /// </summary>
    static double? Served(double? client, double? replay, InflightOptions o)
        => replay is { } found ? Math.Round(Math.Min(client ?? found, found + Math.Max(0, o.ServedToleranceMinutes)), 2) : null;

    /// <summary>
    /// Null and Light catering both read as a light meal.
    /// </summary>
    static string MealWords(CateringLevel? catering) => catering switch
    {
        CateringLevel.Hot => "a hot meal",
        CateringLevel.Full => "the full catering",
        _ => "a light meal"
    };

    /// <summary>
    /// Under a minute the text shows whole seconds; otherwise minutes to one decimal, so 90 seconds
    /// reads "1.5 min".
    /// </summary>
    static string Duration(double seconds) => seconds < 60 ? string.Create(Inv, $"{seconds:0} s") : string.Create(Inv, $"{seconds / 60:0.#} min");
}
