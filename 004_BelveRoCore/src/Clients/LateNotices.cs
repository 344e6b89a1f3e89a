/*
 * Works through a late-landing notice to a charter client, step by step. It measures the warning's
 * lead and band, picks the default and latest time to announce, and values each remedy's money and
 * share. It decides whether a send or a time move is blocked, calls the verdict at block-in,
 * gathers judged notices into a softening, and writes the client's lines. Every member is static
 * and reads only its arguments and the options. Reply, move and answer choices are seeded from the
 * notice id, so the same notice gets the same outcome.
 */
namespace BelveRo.Core.Clients;

using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

/// <summary>
/// Telling a client they're late, before the fact.
/// </summary>
public static class LateNotices
{
    /// <summary>
    /// SendBlocker returns this text as soon as the trip has a subcharter id, before any other
    /// check runs.
    /// </summary>
    public const string OperatorFliesIt = "An operator flies this trip for you, on its own plan and times. No late notice or move goes from here.";

    // The kinds of contact, and the remedies.
    public const string Late = "late";
    public const string Confirm = "confirm";
    public const string Gesture = "gesture";
    public const string Credit = "credit";
    public const string Discount = "discount";
    public const string Catering = "catering";
    public const string Car = "car";
    // The verdict at the block.
    public const string Kept = "kept";
    public const string Broken = "broken";
    public const string Unbacked = "unbacked";
    public const string OnTime = "on-time";
    public const string SetAside = "set-aside";
    public const string Dispatch = "dispatch";
    public const string Captain = "captain";
    public const string CrewDispatch = "crew";
    // A reply and a move.
    public const string Yes = "yes";
    public const string No = "no";

    /// <summary>
    /// Every time and number written into a message goes through the invariant culture, so
    /// separators and digits don't change with the server's locale.
    /// </summary>
    private static System.Globalization.CultureInfo Inv => System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Whole minutes of warning the send gives.</summary>
    public static int Lead(DateTime sentUtc, DateTime deadlineUtc) =>
        (int)Math.Floor((deadlineUtc - sentUtc).TotalMinutes);

    /// <summary>The band a lead falls into: the highest one it reaches, else short notice.</summary>
    public static LeadBand Band(int leadMinutes, LateNoticeOptions o) =>
        o.LeadBands.OrderByDescending(b => b.FromMinutes).FirstOrDefault(b => leadMinutes >= b.FromMinutes)
        ?? new LeadBand { Name = "Short notice" };

    /// <summary>Whether the lead reaches the highest band.</summary>
    public static bool IsEarly(int leadMinutes, LateNoticeOptions o) =>
        o.LeadBands.Count > 0 && leadMinutes >= o.LeadBands.Max(b => b.FromMinutes);

    /// <summary>
    /// The pick the send opens on: the forecast landing plus the margin, rounded up to the
    /// next five minutes.
    /// </summary>
    public static DateTime DefaultTime(StopForecast stop, LateNoticeOptions o) =>
        UpToFive(stop.ForecastUtc.AddMinutes(o.MarginMinutes));

    /// <summary>
    /// The latest they may give: the later of the forecast and the due time, plus the
    /// larger of the margin and the pad, rounded up to the next five minutes.
    /// </summary>
    public static DateTime LatestTime(StopForecast stop, LateNoticeOptions o) =>
        UpToFive((stop.ForecastUtc > stop.DueUtc ? stop.ForecastUtc : stop.DueUtc)
            .AddMinutes(Math.Max(o.MarginMinutes, o.MaxPadMinutes)));

    /// <summary>Rounded up to the next five minutes.</summary>
    public static DateTime UpToFive(DateTime utc)
    {
        // Rounding works on ticks, so seconds and sub-seconds count as well. 14:03:20 leaves a
        // remainder of 3:20 and becomes 14:05, and 14:05:00 exactly is returned unchanged. A
        // rounded result is always marked UTC.
        var step = TimeSpan.FromMinutes(5).Ticks;
        var rem = utc.Ticks % step;
        return rem == 0 ? utc : new DateTime(utc.Ticks - rem + step, DateTimeKind.Utc);
    }

    /// <summary>
    /// The whole-dollar value of a money remedy at a stop's price; nothing for the others.
    /// </summary>
    public static decimal MoneyOf(string remedy, decimal stopPrice, LateNoticeOptions o) => remedy switch
    {
        Credit => Math.Round(stopPrice * o.Credit.Percent / 100m, 0),
        Discount => Math.Round(stopPrice * o.Discount.Percent / 100m, 0),
        _ => 0m
    };

    /// <summary>
    /// The share a remedy is worth, when it's enabled. Catering takes its own share for a
    /// gourmand, where one is set.
    /// </summary>
    public static double RemedyShare(string? remedy, bool gourmand, LateNoticeOptions o) => remedy switch
    {
        Credit => o.Credit.Enabled ? o.Credit.SharePercent : 0,
        Discount => o.Discount.Enabled ? o.Discount.SharePercent : 0,
        Catering => o.Catering.Enabled
            ? (gourmand && o.Catering.GourmandSharePercent > 0 ? o.Catering.GourmandSharePercent : o.Catering.SharePercent)
            : 0,
        Car => o.Car.Enabled ? o.Car.SharePercent : 0,
        _ => 0
    };

    /// <summary>
    /// The share on offer: the lead band's share, the remedy's and the rapport's points,
    /// floored at nothing and capped.
    /// </summary>
    public static double Share(int leadMinutes, string? remedy, bool gourmand, double rapportPoints, LateNoticeOptions o) =>
        Math.Clamp(
            Band(leadMinutes, o).SharePercent + RemedyShare(remedy, gourmand, o) + rapportPoints,
            0, Math.Max(0, o.MaxSharePercent));

    /// <summary>
    /// The remedies on offer, as the client sees them: a fee credit and a discount (money off
    /// the stop's price, none on an owner trip), better catering (blocked once the leg has left,
    /// with no caterer, or when the best is booked already), and a car at arrival (blocked once
    /// the leg has flown or with no car service).
    /// </summary>
    public static IReadOnlyList<RemedyStatus> Remedies(
        Trip trip, StopForecast stop, TripLeg leg, decimal? cateringUsd, decimal? carUsd,
        bool cateringAtTop, bool gourmand, bool carBooked, LateNoticeOptions o, string? servicesBlocked = null)
    {
        // What the fee credit (or the discount) comes off.
        var price = StopPrice(trip, stop.Stop);
        // The leg counts as gone once it has left or is Flown. This only blocks catering; the
        // money remedies stay open whatever the leg's state.
        var left = LegProgress.HasLeft(leg) || leg.Status == LegStatus.Flown;
        var list = new List<RemedyStatus>();
        // On an owner trip the price is still worked out, but this reason sets each money remedy's
        // amount to null and is shown to the client instead.
        var noCharge = trip.IsOwnerTrip ? "No price to take it off: it's their own aircraft." : null;
        if (o.Credit.Enabled)
        {
            var credit = MoneyOf(Credit, price, o);
            list.Add(new(Credit, "A credit on their next trip", noCharge is null ? credit : null,
                o.Credit.SharePercent, noCharge,
                string.Create(Inv, $"{o.Credit.Percent:0.#}% of this stop, off their next trip with you within {o.CreditDays} days")));
        }
        if (o.Discount.Enabled)
        {
            var disc = MoneyOf(Discount, price, o);
            list.Add(new(Discount, "A discount now", noCharge is null ? disc : null, o.Discount.SharePercent, noCharge,
                string.Create(Inv, $"{o.Discount.Percent:0.#}% of this stop, off what this trip pays")));
        }
        if (o.Catering.Enabled)
        {
            var cShare = RemedyShare(Catering, gourmand, o);
            // A blocked reason given by the caller takes over from the leg-based reasons, for
            // catering and the car alike. Otherwise the checks run in order: left, no caterer
            // price, already at the top level. Only the first reason that applies is shown.
            var blocked = servicesBlocked ?? (left ? "Before the leg leaves only: the catering is loaded at the departure."
                : cateringUsd is null ? $"No caterer to book at {leg.FromIcao}."
                : cateringAtTop ? "Full catering with champagne is booked already." : null);
            // A blocked remedy stays in the list with a null price and its reason, so the client
            // still sees it. The share shown is the gourmand-aware one from RemedyShare.
            list.Add(new(Catering, "Better catering, on the house", blocked is null ? cateringUsd : null, cShare, blocked,
                gourmand
                    ? "A level up and champagne-ready, at your cost; a gourmand counts it double"
                    : "A level up, at your cost, and they pay nothing for it"));
        }
        if (o.Car.Enabled)
        {
            // Only Flown blocks the car. A Landed leg still offers it, unlike SendBlocker, which
            // stops at Landed as well.
            var carBlocked = servicesBlocked ?? (leg.Status == LegStatus.Flown ? "They've landed."
                : carUsd is null ? $"No car service to book at {stop.ToIcao}." : null);
            list.Add(new(Car, carBooked ? "Their car, on the house" : "A car waiting at arrival",
                carBlocked is null ? carUsd : null, o.Car.SharePercent, carBlocked,
                carBooked ? "The car they booked, at your cost: they pay nothing for it"
                          : $"Waiting at {stop.ToIcao} as they land, at your cost"));
        }
        return list;
    }

    /// <summary>The warning once the card's no-show time has passed, or null.</summary>
    public static string? NoShowWarning(LateCard card, DateTime atUtc) =>
        card.NoShowByUtc is { } d && card.NoShowLimitUtc is { } h && atUtc > d
            ? string.Create(Inv, $"Past the {h:HH:mm}Z no-show limit: they'd be gone. ") + (card.MoveOdds is not null
                ? "Ask them to move their time, or it's missed."
                : "A notice doesn't move it: leave by then, or it's missed.")
            : null;

    // ------------------------------------------------------------------ the send

    /// <summary>The price of a stop on the route (the first for 1 and below), else the trip's.</summary>
    public static decimal StopPrice(Trip trip, int stop) =>
        Itinerary.Of(trip).ElementAtOrDefault(Math.Max(1, stop) - 1)?.Price ?? trip.Price;

    /// <summary>
    /// The reason the send can't go out, or null.
    /// </summary>
    public static string? SendBlocker(Trip trip, StopForecast stop, TripLeg leg,
        DateTime announcedUtc, ClientContact? sent, DateTime nowUtc, LateNoticeOptions? o = null)
    {
        // Someone else flies it: nothing late goes from here.
        if (trip.SubcharterId is not null)
        {
            return OperatorFliesIt;
        }
        // Only a trip the forecast covers takes a late notice.
        if (!LateForecast.Forecasts(trip))
        {
            return "A late notice is for a client's trip: not a ferry, freelance flying, a contract's flight or a won tender.";
        }
        if (leg.Status is LegStatus.Flown)
        {
            return $"They've landed at {stop.ToIcao} already.";
        }
        // Announcing exactly the due time is blocked too, since only a time strictly after the
        // deadline is late.
        if (announcedUtc <= stop.DueUtc)
        {
            return string.Create(Inv, $"That's by the {stop.DueUtc:HH:mm}Z deadline: there's nothing to tell them.");
        }
        if (announcedUtc <= nowUtc)
        {
            return "Pick a time still ahead.";
        }
        if (o is not null && announcedUtc > LatestTime(stop, o))
        {
            return string.Create(Inv, $"That's well past the forecast ({stop.ForecastUtc:HH:mm}Z): tell them {LatestTime(stop, o):HH:mm}Z at the latest. If it slips further, an update can tell them later.");
        }
        if (sent is not null)
        {
            // A contact allows the first send and a single update. Once Updates reaches 1, no
            // further time can go out.
            if (sent.Updates >= 1)
            {
                return "They've been told twice already: land by the time you gave them.";
            }
            // An update must be strictly later than the time already told. Repeating 15:00 after
            // 15:00, or trying 14:50, is refused.
            if (sent.AnnouncedUtc is { } earlier && announcedUtc <= earlier)
            {
                return string.Create(Inv, $"They were told {earlier:HH:mm}Z already: an update is a later time.");
            }
        }
        return null;
    }

    // ------------------------------------------------------------------ the verdict

    /// <summary>
    /// The call at the block, with the loyalty it costs. By the deadline it's on time when the
    /// forecast backed the notice, unbacked when it didn't; past it, the told time plus the
    /// grace still counts as kept. An excused delay is set aside.
    /// </summary>
    public static (string Result, double Delta) Judge(ClientContact n, DateTime blockInUtc,
        LateNoticeOptions o, DateTime? deadlineUtc = null, bool excused = false)
    {
        if (excused)
        {
            return (SetAside, 0);
        }
        // Every update costs UpdateLoyalty, and that cost is added to every verdict except
        // set-aside.
        var punc = n.Updates * o.UpdateLoyalty;
        // The deadline given, else the notice's own.
        if ((deadlineUtc ?? n.DeadlineUtc) is { } deadline && blockInUtc <= deadline)
        {
            // Landing by the deadline is on time only if the notice recorded forecast minutes
            // above zero. Otherwise the client moved plans on an unbacked warning and the unbacked
            // loyalty applies.
            return n.ForecastMinutes > 0 ? (OnTime, punc) : (Unbacked, o.UnbackedLoyalty + punc);
        }
        // Past the deadline, a promised minute inside the grace still counts.
        if (n.AnnouncedUtc is { } announced && blockInUtc <= announced.AddMinutes(o.GraceMinutes))
        {
            return (Kept, punc);
        }
        return (Broken, o.BrokenLoyalty + punc);
    }

    /// <summary>
    /// What a client's judged late notices soften: the largest share of a kept one, the
    /// loyalty of all, their lines in stop order, whether a kept one came early, and whether
    /// they moved their time. Null when no late notice has been judged.
    /// </summary>
    public static LateSoftening? Softening(IEnumerable<ClientContact> notices, LateNoticeOptions o)
    {
        // Notices of other kinds, unjudged ones and set-aside ones are dropped. Sorting by stop
        // gives the lines their route order.
        var done = notices.Where(n => n.Kind == Late && n.Result is not null && n.Result != SetAside)
            .OrderBy(n => n.Stop).ToList();
        if (done.Count == 0)
            return null;
        var kept = done.Where(n => n.Result == Kept).ToList();
        // The share is the largest single kept share, not a sum, while loyalty adds up over every
        // judged notice. Empty or null lines are left out, and early counts only for a kept
        // notice.
        return new LateSoftening(
            kept.Count == 0 ? 0 : kept.Max(n => n.SharePercent),
            done.Sum(n => n.Loyalty),
            done.Select(n => n.Line ?? "").Where(l => l.Length > 0).ToList(),
            kept.Any(n => IsEarly(n.LeadMinutes, o)),
            done.Any(n => n.MoveAnswer == Yes));
    }

    // ------------------------------------------------------------------ the take

    /// <summary>
    /// What a late notice takes off a late's cost: the share, clamped to 0-100%, of a
    /// negative delta; nothing when the delta isn't negative.
    /// </summary>
    public static double TakeOff(double lateDelta, double sharePercent) =>
        lateDelta < 0 ? -lateDelta * Math.Clamp(sharePercent, 0, 100) / 100.0 : 0;

    // ------------------------------------------------------------------ moving the time

    /// <summary>
    /// Where this stop's leg would start if the time moved: its start shifted by the gap
    /// between the announced time and the due time.
    /// </summary>
    public static DateTime MovedStartUtc(Trip trip, int stop, DateTime dueUtc, DateTime announcedUtc) =>
        TripRules.LegStartUtc(trip, stop) + (announcedUtc - dueUtc);

    /// <summary>
    /// The reason they won't move it, or null.
    /// </summary>
    public static string? MoveBlocker(Trip trip, StopForecast stop, DateTime announcedUtc, DateTime nowUtc,
        bool mustGo, MoveTimeOptions o)
    {
        if (!o.Enabled)
        {
            return "Asking them to move their time is off in this world.";
        }
        // The lead here runs from now to the due time, not to the announced one. Below the
        // minimum, the message shows it in hours, so 90 minutes reads as 1.5 h.
        if (Lead(nowUtc, stop.DueUtc) < o.MinLeadMinutes)
        {
            return string.Create(Inv, $"Too late to ask: they'd need {o.MinLeadMinutes / 60.0:0.#} h before the {stop.DueUtc:HH:mm}Z deadline to move their plans.");
        }
        if (!trip.IsFlexible)
        {
            return "Their time is tied to something real: it can't move.";
        }
        if (mustGo)
        {
            return "A date they won't miss: they can't move it.";
        }
        // The trip's own shift rule, from this stop on, with the earlier of the moved start and now.
        var moved = MovedStartUtc(trip, stop.Stop, stop.DueUtc, announcedUtc);
        return TripRules.MoveBlocker(trip, stop.Stop, moved,
            moved < nowUtc ? moved : nowUtc, o.TurnMinutes, MoveScope.FromHere);
    }

    /// <summary>
    /// The chance, in percent, that a client agrees to move their time: the lead's band, plus
    /// loyalty past a threshold, the impatient, punctual, no-flex and recent-ask points and the
    /// rapport, clamped.
    /// </summary>
    public static double MoveOdds(int leadMinutes, double loyalty, bool impatient, double punctuality, bool noFlex,
        bool askedRecently, double rapportPoints, MoveTimeOptions o)
    {
        // The lead is turned into fractional hours to match the bands. With bands at 0 h for 20
        // and 2 h for 40, a 150-minute lead (2.5 h) starts at 40, and no matching band starts at
        // 0.
        var hours = leadMinutes / 60.0;
        var p = o.OddsByLead.OrderByDescending(b => b.FromHours).FirstOrDefault(b => hours >= b.FromHours)?.Percent ?? 0;
        // Only loyalty above LoyalFrom adds anything. With 12 loyalty, LoyalFrom at 10 and 3 per
        // point, it adds 6.
        p += Math.Max(0, loyalty - o.LoyalFrom) * o.LoyaltyPerPoint;
        if (impatient)
        {
            p += o.ImpatientPoints;
        }
        if (punctuality > o.PunctualAbove)
        {
            p += o.PunctualPoints;
        }
        if (noFlex)
        {
            p += o.NoFlexPoints;
        }
        if (askedRecently)
        {
            p += o.RecentAskPoints;
        }
        // Rapport is added before the clamp, so it can't push the odds past MinPercent or
        // MaxPercent.
        return Math.Clamp(p + rapportPoints, o.MinPercent, o.MaxPercent);
    }

    public static string OddsWord(double percent, MoveTimeOptions o) =>
        percent >= o.LikelyFromPercent ? "Likely" : percent < o.UnlikelyUnderPercent ? "Unlikely" : "Maybe";

    /// <summary>
    /// The client's answer, fixed by the notice's id so a later view gives the same one.
    /// </summary>
    public static bool MoveSaysYes(Guid noticeId, double percent) =>
        new Random(noticeId.GetHashCode() ^ 19823).NextDouble() * 100 < percent;

    /// <summary>
    /// The loyalty a move costs: the flat cost, scaled by the factor for the hours of notice,
    /// else by the lowest band's factor, else not at all.
    /// </summary>
    public static double MoveCost(Trip trip, int stop, DateTime nowUtc, MoveTimeOptions o)
    {
        // Factor yields null when no notice band fits. Then an empty factor list leaves the cost
        // unscaled at 1, and otherwise the band with the lowest MinHoursNotice is used. A
        // MoveLoyalty of 4 with a factor of 0.5 costs 2.
        var factor = MoveNotice.Factor(MoveNotice.HoursNotice(trip, nowUtc, stop), o.NoticeFactors)
            ?? (o.NoticeFactors.Count == 0 ? 1
                : o.NoticeFactors.OrderBy(b => b.MinHoursNotice).First().Factor);
        return o.MoveLoyalty * factor;
    }

    public static string MoveWords(Guid id, string toName, bool yes, DateTime announcedUtc)
    {
        var at = announcedUtc.ToString("HH:mm", Inv) + "Z";
        var lines = yes ? new[]
        {
            "Fine, I've moved the meeting to " + at + ".",
            "We can make " + at + " work. I'll tell the other side.",
            "All right, " + at + ". I've rearranged it.",
        } : new[]
        {
            "I can't move it. Get us there.",
            "That one can't move, I'm afraid. Do what you can.",
            "No, it's fixed. Please hurry.",
        };
        // The line is chosen by the notice id through Pick, so the same notice always shows the
        // same agreeing or refusing words.
        return toName + ": \"" + lines[Pick(id, lines.Length)] + "\"";
    }

    /// <summary>The client's line, for the thread page. Picked by the notice's id, so a reload shows it unchanged.</summary>
    public static string Reply(Guid noticeId, string toName, bool impatient, bool early, DateTime announcedUtc)
    {
        var at = announcedUtc.ToString("HH:mm", Inv) + "Z";
        // Impatience is checked before early notice, so an impatient client gets the curt lines
        // even when warned early.
        var lines = impatient ? new[]
        {
            "Fine. " + at + ", and not a minute later.",
            "Again? " + at + " then. Make it quick.",
            "Noted. " + at + ". Don't make it later.",
        } : early ? new[]
        {
            "Thank you for telling us early. " + at + " it is.",
            "Good of you to call ahead. We'll plan for " + at + ".",
            "Thanks for the heads-up: " + at + " works.",
        } : new[]
        {
            "Understood: " + at + ".",
            "Thanks. We'll be waiting for " + at + ".",
            "Right, " + at + ". Thanks for letting us know.",
        };
        return toName + ": \"" + lines[Pick(noticeId, lines.Length)] + "\"";
    }

    /// <summary>The verdict's line, for the thread page and the wire.</summary>
    public static string Line(ClientContact n, string result, LateNoticeOptions o)
    {
        var when = n.AnnouncedUtc?.ToString("HH:mm", Inv) + "Z";
        // The band name is worked out again from the current options and the stored lead, so a
        // changed band table renames past verdicts.
        var band = Band(n.LeadMinutes, o).Name;
        var serviced = n.Remedy switch
        {
            Credit => string.Create(Inv, $", a ${n.RemedyUsd:N0} credit"),
            Discount => string.Create(Inv, $", a ${n.RemedyUsd:N0} discount"),
            Catering => ", better catering",
            Car => ", a car at arrival",
            _ => ""
        };
        return result switch
        {
            Kept => (n.MoveAnswer == Yes
                ? $"{n.ToName} moved their time to {when} for you, and you made it."
                : string.Create(Inv, $"{band} to {n.ToName}, kept ({when}){serviced}: {n.SharePercent:0}% of the late's cost taken off.")),
            OnTime => (n.MoveAnswer == Yes
                ? $"{n.ToName} moved their time to {when} for you, and you made it."
                : $"They were told {when}, and you were on time after all."),
            SetAside => "The weather excused the delay: the notice is set aside.",
            Broken => string.Create(Inv, $"{band} to {n.ToName}, broken: they were told {when} and you landed later ({o.BrokenLoyalty:0.#} loyalty)."),
            Unbacked => string.Create(Inv, $"They were told {when}, but you were on time and the forecast never said late: \"We moved our plans for nothing.\" ({o.UnbackedLoyalty:0.#} loyalty)"),
            _ => $"They were told {when}, and you were on time after all."
        };
    }

    /// <summary>
    /// One of the reply or move lines by this notice's id, so the same notice always gets the same one.
    /// </summary>
    private static int Pick(Guid id, int count) =>
        count > 1 ? (int)((uint)id.GetHashCode() % (uint)count) : 0;
}
