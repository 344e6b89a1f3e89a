/*
 * Tracks sub-charters and the plans stored on them as JSON. PlanOf parses that JSON. Seen and
 * StateOf read a sub-charter and its plan against a clock to work out what the customer is shown.
 * SettleAsync finishes a landed job. ReleaseForCancelAsync and Release end a job early. The
 * goodwill methods move money between GoodwillOwed, GoodwillPaid and Refunded on forfeited
 * sub-charters. Ledger and Credit/BookAsync record the company side and the operator side of each
 * sum. None of these methods calls SaveChanges, so the caller's save commits what they stage on
 * the context.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Runs the sub-charters booked against the company's flights: settles them when the
/// flight lands, releases them when the booking is called off, and keeps the operators'
/// books and goodwill in step.
/// </summary>
public sealed partial class SubcharterService : ISubcharterService
{
    /// <summary>
    /// What the subcharter has shown the customer so far. A landed leg shows as flown; the
    /// leg after a landed one shows its delay but not its lateness; every other leg shows
    /// neither. The time it lands is the latest landing of the legs as shown.
    /// </summary>
    internal static (IReadOnlyList<SubcharterLeg> Published, DateTime DepartsUtc) Seen(
        Subcharter s, SubcharterPlan? plan, DateTime now)
    {
        // With no plan or an empty one, nothing is published and the landing time falls back to
        // SetsOffUtc. This guard also keeps the Max below from running on an empty list.
        if (plan is null || plan.Legs.Count == 0) return ([], s.SetsOffUtc);
        // For example, take legs A, B and C, with now after A's LandedUtc but before B's. A is
        // kept whole, B keeps its delay with LateMinutes zeroed, and C loses both. The first leg
        // never takes the middle branch, because it needs i > 0.
        var published = plan.Legs
            .Select((l, i) => now >= l.LandedUtc
                ? l
                : i > 0 && now >= plan.Legs[i - 1].LandedUtc
                    ? l with { LateMinutes = 0 }
                    : l with { DelayMinutes = 0, LateMinutes = 0 })
            .ToList();
        // The returned time is the latest LandedUtc across the published legs.
        return (published, published.Max(l => l.LandedUtc));
    }

    /// <summary>
    /// Where this order is — the one word the flight board shows. The leg in the air wins
    /// over the calendar.
    /// </summary>
    public static string StateOf(Subcharter s, SubcharterPlan? plan, DateTime now) => s.Status switch
    {
        SubcharterStatus.Settled    => "Landed",
        SubcharterStatus.Failed => "Couldn't fly it",
        SubcharterStatus.Recalled => "Called off",
        _ when plan?.Legs.FirstOrDefault(l => now >= l.LeavesUtc && now < l.LandedUtc)
            is { } airborne                              => $"In the air {airborne.FromIcao} → {airborne.ToIcao}",
        _ when now >= s.SetsOffUtc
            && plan?.Legs.FirstOrDefault() is { } first
            && now < first.LeavesUtc                    => "Positioning",
        _ when plan?.Legs.FirstOrDefault() is { } firstLeg
            && now < firstLeg.LeavesUtc                 => "Confirmed",
        _ => "Between legs",
    };

    internal static SubcharterPlan? PlanOf(Subcharter s) => PlanOf(s.PlanJson);

    /// <summary>
    /// A null or empty string gives null. Malformed JSON is caught and also gives null, so every
    /// caller treats an unreadable plan the same as no plan.
    /// </summary>
    internal static SubcharterPlan? PlanOf(string? planJson)
    {
        try { return string.IsNullOrEmpty(planJson) ? null : JsonSerializer.Deserialize<SubcharterPlan>(planJson, Json); }
        catch (JsonException) { return null; } // a plan from another build
    }

    /// <summary>
    /// Settle a landed sub-charter: judge the cabin's requests, pay through the trip's
    /// settlement, note it in the client's history, park the operator's jet at the last
    /// leg's airfield, refund any lateness and tell the company.
    /// </summary>
    private async Task<string> SettleAsync(SaveDbContext db, Trip trip, Subcharter sc, SubcharterPlan plan, DateTime now, CancellationToken ct)
    {
        var reputation = _trips.ReputationOptions;
        RequestEffects? requests = null;

        // Cabin requests are judged only when _cabin is set and an aircraft type's JetCardName
        // matches TypeName. Otherwise requests stays null and the standing is worked out without
        // them.
        var aircraft = _cabin is null
            ? null
            : await db.AircraftTypes.AsNoTracking().FirstOrDefaultAsync(t => t.JetCardName == sc.TypeName, ct);
        if (aircraft is not null)
        {
            // Sends a one-element list of operator, type and registration, and takes the single
            // result at index zero.
            var (list, effects) = (await CabinResultsAsync(db, trip, [(sc.OperatorId, aircraft, sc.Registration)], ct))[0];
            // An empty or null result leaves both RequestResultsJson and requests as they were.
            if (list is { Count: > 0 })
            {
                trip.RequestResultsJson = CabinRequests.ToJson(list);
                requests = effects;
            }
        }

        // The callback feeds Subcharters.Standing. Its cautious flag is true only when the
        // operator's style is Budget and Nervous(trip) also holds.
        var settlement = await _trips.SettleSubcharterAsync(db, trip, plan, (outcome, _) =>
            Subcharters.Standing(outcome, plan.Comfort, sc.NoticeLoyalty,
                Rivals.StyleOf(sc.OperatorId, _operators.Rivals) == OperatorStyle.Budget && Nervous(trip),
                reputation, _options, requests), ct);

        // Every leg is counted as landed, whatever the plan's timings say.
        sc.Status = SubcharterStatus.Settled;
        sc.SettledUtc = now;
        sc.LegsLanded = plan.Legs.Count;

        // History is written only for trips that carry a client.
        if (trip.ClientId is { } clientId)
        {
            db.ClientHistories.Add(new ClientHistory
            {
                ClientId = clientId,
                CompanyId = sc.CompanyId,
                Kind = ClientHistoryKind.SubCharter,
                AtUtc = now,
                Line = $"{sc.OperatorName} flew me for you, {Itinerary.Route(trip, "→")}",
                Data = JsonSerializer.Serialize(new { subcharter = sc.Id, operatorId = sc.OperatorId, trip = trip.Id }),
            });
        }

        // The jet is loaded as a tracked entity, so the new location is saved with the context. If
        // the operator aircraft isn't found, it stays where it was.
        if (await db.Set<OperatorAircraft>().FirstOrDefaultAsync(a => a.Id == sc.OperatorAircraftId, ct) is { } jet)
            jet.LocationIcao = plan.Legs[^1].ToIcao;

        var late = trip.ArrivedLate;
        string line;
        if (late)
        {
            // The refund is based on the quote and the settlement net of its penalty (Revenue
            // minus Penalty).
            var refund = Subcharters.LateRefund(sc.Quote, settlement.Revenue - settlement.Penalty, _options);
            sc.Refunded += refund;
            Ledger(db, sc, refund, $"Refund from {sc.OperatorName}: late at {plan.Legs[^1].ToIcao}", now);
            // The operator is credited the negative refund. A negative amount adds no job and no
            // block hours in Credit, but it still fades the window and stamps WindowUtc.
            Credit(db, sc.OperatorId, -refund, now, now);
            // The refund is mentioned only when it is above zero, and the settlement's note always
            // follows.
            line = $"{sc.OperatorName} landed your client at {plan.Legs[^1].ToIcao} late"
                + (refund > 0m ? $"; they refunded {Usd.Text(refund)}. " : ". ")
                + settlement.Note;
        }
        else
        {
            line = $"{sc.OperatorName} landed your client at {plan.Legs[^1].ToIcao} on time. {settlement.Note}";
        }

        // The news kind follows lateness, so a late landing posts as subcharter.late rather than
        // subcharter.landed.
        await TellAsync(db, sc.CompanyId, late ? "subcharter.late" : "subcharter.landed", sc, line, ct);
        await StandingAsync(db, sc, "subcharter.paid", Itinerary.Route(trip, "→"), now, ct);
        return line;
    }

    /// <summary>
    /// Release a subcharter with its booking. Without a trip the whole quote comes back;
    /// before the operator set off, the quote less the recall fee (none when
    /// <paramref name="free"/>); after it set off, nothing.
    /// </summary>
    internal static async Task ReleaseForCancelAsync(SaveDbContext db, Trip? trip, Subcharter? sc,
        DateTime now, PenaltyOptions penalties, OperatorOptions? books, bool free, CancellationToken ct)
    {
        // When only the trip is passed, the sub-charter is loaded through trip.SubcharterId.
        if (trip is not null && sc is null && trip.SubcharterId is { } id)
            sc = await db.Subcharters.SingleOrDefaultAsync(s => s.Id == id, ct);
        // Nothing happens when there is no sub-charter or when its status is Landed or later in
        // the enum's order.
        if (sc is null || sc.Status >= SubcharterStatus.Settled) return;

        // These are the hours until departure, floored at zero. The 999 used without a trip never
        // reaches RecallFee, because that branch refunds the whole quote.
        var hours = trip is null ? 999 : Math.Max(0, (TripRules.DepartsUtc(trip) - now).TotalHours);
        // For example, take a quote of 10,000 before SetsOffUtc. If RecallFee gave 1,500, the
        // refund is 8,500. When free is set it is 10,000, and from SetsOffUtc on it is 0.
        var refund = trip is null ? sc.Quote
            : now < sc.SetsOffUtc ? sc.Quote - (free ? 0m : Subcharters.RecallFee(sc.Quote, hours, penalties))
            : 0m; // the operator had left
        sc.Status = SubcharterStatus.Recalled;
        sc.SettledUtc = now;
        sc.Refunded += refund;
        if (trip is not null)
        {
            trip.SubcharterId = null;
            // ??= restores the sub-charter's aircraft only when the trip has none booked.
            trip.BookedAircraftId ??= sc.BookedAircraftId;
        }
        // The note states the kept amount whenever part of the quote is withheld. Ledger skips a
        // zero refund altogether.
        Ledger(db, sc, refund, $"Sub-charter called off with the booking: {sc.OperatorName}"
            + (refund < sc.Quote ? $" ({Usd.Text(sc.Quote - refund)} kept)" : ""), now);
        // The operator gives back the refund, and unflown also removes the job and its hours from
        // the operator's window.
        await BookAsync(db, books, sc, -refund, now, true, ct);
    }

    /// <summary>Block hours of the plan, plus the positioning time beyond the first hour.</summary>
    private static double HoursOf(SubcharterPlan plan, DateTime setsOffUtc) =>
        plan.Legs.Sum(l => (l.LandsUtc - l.DepartsUtc).TotalHours)
        + (plan.Legs.Count == 0 ? 0 : Math.Max(0, (plan.Legs[0].DepartsUtc - setsOffUtc).TotalHours - 1));

    /// <summary>Book money against the operator's rolling window; an unflown job also takes back its job and hours.</summary>
    private static async Task BookAsync(SaveDbContext db, OperatorOptions? books, Subcharter sc, decimal amount, DateTime now, bool unflown, CancellationToken ct)
    {
        // Does nothing when the books are off or missing, or when the operator can't be found.
        if (books is not { Enabled: true }) return;
        var op = await db.Operators.FirstOrDefaultAsync(o => o.Id == sc.OperatorId, ct);
        if (op is null) return;

        // Days since the window was last stamped. An operator never stamped gets zero, so nothing
        // fades.
        var days = op.WindowUtc is { } since ? Math.Max(0, (now - since).TotalDays) : 0;
        // The stored total is faded, then the amount is added and the result floored at zero. Cash
        // below is moved by the same amount and is not floored.
        op.WindowRevenue = Math.Max(0m, OperatorBooks.Fade(op.WindowRevenue, days, books) + amount);
        // Needs a readable plan. HoursOf adds block hours to positioning time beyond one hour:
        // legs of 2 h and 1.5 h, first departing 3 h after setting off, give 3.5 + 2 = 5.5.
        if (unflown && PlanOf(sc) is { } plan)
        {
            op.WindowJobs = Math.Max(0, OperatorBooks.Fade(op.WindowJobs, days, books) - 1);
            op.WindowBlockHours = Math.Max(0, OperatorBooks.Fade(op.WindowBlockHours, days, books) - HoursOf(plan, sc.SetsOffUtc));
        }
        // Restamping here makes the next fade count from now.
        op.WindowUtc = now;
        op.Cash += amount;
    }

    /// <summary>Pay the goodwill owed by operators who couldn't fly this trip, when the company flew it itself.</summary>
    internal static async Task SettleGoodwillAsync(SaveDbContext db, Trip trip, TripOutcome outcome, DateTime now, OperatorOptions? books, CancellationToken ct)
    {
        // A trip that still holds a sub-charter settles no goodwill.
        if (trip.SubcharterId.HasValue) return;
        // The status filter runs in the database and the GoodwillOwed filter runs in memory on the
        // loaded rows.
        var owed = (await db.Subcharters
                .Where(s => s.TripId == trip.Id && s.Status == SubcharterStatus.Failed)
                .ToListAsync(ct))
            .Where(s => s.GoodwillOwed > 0m)
            .ToList();
        if (owed.Count == 0) return;

        var flown = Subcharters.FlownByTheCompany(trip, outcome);
        foreach (var sc in owed)
        {
            var amount = sc.GoodwillOwed;
            // Owed goodwill is cleared whether or not it is paid, so when the company didn't fly
            // the trip the goodwill is simply dropped.
            sc.GoodwillOwed = 0m;
            if (flown)
            {
                sc.GoodwillPaid += amount;
                sc.Refunded += amount;
                Ledger(db, sc, amount, $"Goodwill from {sc.OperatorName}: you flew {Itinerary.Route(trip, "→")} after they couldn't", now);
                // Only the operator's cash is charged; its rolling window is left alone.
                if (books is { Enabled: true }
                    && await db.Operators.FirstOrDefaultAsync(o => o.Id == sc.OperatorId, ct) is { } op)
                    op.Cash -= amount;
            }
        }
    }

    /// <summary>Take back goodwill already paid on this trip; returns the total taken back.</summary>
    internal static async Task<decimal> TakeBackGoodwillAsync(SaveDbContext db, Guid tripId, string description, DateTime now, OperatorOptions? books, CancellationToken ct)
    {
        var total = 0m;
        var forfeited = await db.Subcharters
            .Where(s => s.TripId == tripId && s.Status == SubcharterStatus.Failed)
            .ToListAsync(ct);
        foreach (var sc in forfeited)
        {
            // Owed goodwill is cleared on every forfeited row, including those with nothing paid.
            sc.GoodwillOwed = 0m;
            if (sc.GoodwillPaid <= 0m) continue;

            // This reverses SettleGoodwillAsync: Refunded drops, a negative ledger line is written
            // and the operator's cash is restored.
            var amount = sc.GoodwillPaid;
            sc.GoodwillPaid = 0m;
            sc.Refunded -= amount;
            Ledger(db, sc, -amount, description, now);
            if (books is { Enabled: true }
                && await db.Operators.FirstOrDefaultAsync(o => o.Id == sc.OperatorId, ct) is { } op)
                op.Cash += amount;
            total += amount;
        }
        return total;
    }

    /// <summary>Drop the goodwill still owed on this trip.</summary>
    internal static async Task ForfeitGoodwillAsync(SaveDbContext db, Guid tripId, CancellationToken ct)
    {
        // Only GoodwillOwed is cleared; goodwill already paid is kept.
        foreach (var sc in await db.Subcharters
                     .Where(s => s.TripId == tripId && s.Status == SubcharterStatus.Failed)
                     .ToListAsync(ct))
            sc.GoodwillOwed = 0m;
    }

    /// <summary>End the subcharter with the given status and hand the trip back with a fresh expiry.</summary>
    private void Release(SaveDbContext db, Trip trip, Subcharter sc, SubcharterStatus status, DateTime now)
    {
        sc.Status = status;
        sc.SettledUtc = now;
        trip.SubcharterId = null;
        // Unlike ReleaseForCancelAsync, this overwrites the trip's booked aircraft
        // unconditionally.
        trip.BookedAircraftId = sc.BookedAircraftId;
        // The new expiry is the later of the no-show limit and now plus MinLeadHours, with at
        // least one hour. A MinLeadHours of 0 gives now + 1 h.
        var noShow = TripRules.NoShowLimitUtc(trip, _economy.Penalties);
        var lead = now.AddHours(Math.Max(1, _options.MinLeadHours));
        trip.ExpiresUtc = noShow > lead ? noShow : lead;
    }

    private static void Ledger(SaveDbContext db, Subcharter sc, decimal amount, string what, DateTime now)
    {
        // Zero amounts write no row, and the sign of the amount carries the direction.
        if (amount == 0m) return;
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = sc.CompanyId,
            OccurredUtc = now,
            Category = LedgerCategory.Subcharter,
            Amount = amount,
            TripId = sc.TripId,
            Description = what,
        });
    }

    private void Credit(SaveDbContext db, Guid operatorId, decimal amount, DateTime atUtc, DateTime now, double blockHours = 0)
    {
        var books = _operators;
        if (books is not { Enabled: true }) return;
        // The Local lookup finds an operator already tracked and changed on this context before
        // falling back to a query, so earlier edits aren't bypassed.
        var op = db.Operators.Local.FirstOrDefault(o => o.Id == operatorId)
            ?? db.Operators.FirstOrDefault(o => o.Id == operatorId);
        if (op is null) return;

        var days = op.WindowUtc is { } since ? Math.Max(0, (now - since).TotalDays) : 0;
        op.WindowRevenue = Math.Max(0m, OperatorBooks.Fade(op.WindowRevenue, days, books) + amount);
        // Only a positive amount counts as a job; refunds and debits don't.
        if (amount > 0m)
            op.WindowJobs = OperatorBooks.Fade(op.WindowJobs, days, books) + 1;
        if (blockHours > 0)
            op.WindowBlockHours = OperatorBooks.Fade(op.WindowBlockHours, days, books) + blockHours;
        op.WindowUtc = now;
        op.Cash += amount;
    }

    private async Task TellAsync(SaveDbContext db, Guid companyId, string kind, Subcharter sc, string line, CancellationToken ct)
    {
        if (_newswire is null) return;
        // The post's key joins kind and the sub-charter id in N format, with the operator
        // attached.
        await _newswire.PostAsync(db, NewsPost.Company(companyId, kind, line, $"{kind}:{sc.Id:N}") with { OperatorId = sc.OperatorId }, ct);
    }

    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;
    /// <summary>
    /// Web defaults read camelCase names without regard to case; PlanOf parses with these options.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
