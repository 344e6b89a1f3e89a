/*
 * Settles a trip in three phases. First it releases the trip's hold on rest, riders and crew
 * queues. Then, when reputation applies, it works out the client's reaction from the company, the
 * client relation, the aircraft, the crew, the flights and the cabin, and applies complaints,
 * referrals, offers and posts on top of it. Last, it records standing and books the ledger.
 * Freelance trips leave before any ledger entry is made. The remarks gathered along the way are
 * joined with newlines and returned, or null if there are none.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.JetCards;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Settles a trip: the client's side of it, then the books. Returns what was said about it, one line
    /// each, or <c>null</c> if nothing was.
    /// </summary>
    private async Task<string?> SettleAsync(SaveDbContext db, Trip trip, TripSettlement s, FlightLog? lastFlight,
        bool noStanding, ContractStanding? contract, CancellationToken ct)
    {
        // These three steps run for every trip, before any guard, so ferry, operator,
        // standing-exempt and freelance trips are released too.
        await ReleaseRestAsync(db, trip, s, ct);
        await CancelRidersAsync(db, trip, ct);
        if (trip.BookedCaptainId is not null) await CrewQueues.ClearAsync(db, trip, ct);

        // These defaults are what survives when the reputation block is skipped: no thanks, kept
        // stays false for RecordStandingAsync, and there are no lines and no trait tip.
        string? thanks = null;
        var kept = false;
        IReadOnlyList<string> lines = Array.Empty<string>();
        // The tuple is typed explicitly so TemperamentAsync's result can be assigned to it later;
        // Item1 is an optional tip and Item2 holds the remarks.
        var traitTip = ((TraitTip?)null, (IReadOnlyList<string>)Array.Empty<string>());

        // The same guard is repeated before TemperamentAsync, so the client reaction and the
        // temperament tip apply to the same trips.
        if (_reputation is not null && !trip.IsFerry && trip.ForOperatorId is null && !noStanding)
        {
            // SingleAsync throws unless exactly one company row exists.
            var company = await db.Companies.SingleAsync(ct);
            // The navigation already loaded on the trip is preferred, with a lookup by ClientId as
            // fallback; client can stay null, and every later client step checks for that.
            var client = trip.Client
                         ?? (trip.ClientId is { } clientId ? await db.Clients.FindAsync([clientId], ct) : null);
            var relation = client is null
                ? null
                : await ClientRelations.RelationAsync(db, client.Id, company.Id, ct);

            // The type the charter is actually flown in and the crew that flew it. Either can be unknown.
            var aircraftType = lastFlight is null
                ? null
                : await db.Aircraft.Where(a => a.Id == lastFlight.AircraftId)
                    .Select(a => a.Type).FirstOrDefaultAsync(ct)
                  ?? (trip.OperatorAircraftType is { } name
                      ? await db.AircraftTypes.FirstOrDefaultAsync(t => t.JetCardName == name, ct)
                      : null);
            // The copilot is preferred over the captain when both are set, and that choice decides
            // whose service drives the comfort factor.
            var crewed = lastFlight?.CopilotId ?? lastFlight?.CaptainId;
            var crewMember = crewed is { } crewId ? await db.Crew.FindAsync([crewId], ct) : null;

            // Everyone's flights this trip.
            var flownIds = trip.Legs.Where(l => l.AircraftId is not null).Select(l => l.Id).ToList();
            // The query is skipped when no leg has an aircraft.
            var flown = flownIds.Count == 0
                ? []
                : await db.FlightLogs.Where(f => flownIds.Contains(f.Id)).ToListAsync(ct);
            // lastFlight is added only if it was not already loaded, so it is counted once.
            if (lastFlight is not null && flown.All(f => f.Id != lastFlight.Id)) flown.Add(lastFlight);

            // What the cabin asked for this trip and what was done about it.
            var cabinEffects = _cabins is null
                ? null
                : await _cabins.ScoreAsync(db, trip, s.Outcome, ct);
            // Each enrichment step takes the previous result, which may still be null when cabin
            // is null.
            cabinEffects = await WithHappeningsAsync(db, trip, cabinEffects, ct);
            cabinEffects = await WithMemoryAsync(db, trip, s.Outcome, cabinEffects, ct);

            // The trait weights, held in last, are passed to both Apply and TripComfort, so the
            // reaction and the comfort rating are weighted the same way.
            var traits = TraitsFor(client, lastFlight, flown);
            var last = ClientTraits.Weights(traits);
            // 1.0 is the neutral timing for trips with no client and for freelance trips.
            var timing = client is null || trip.IsFreelance
                ? 1.0
                : await TimingFactorAsync(db, client, company.Id, ct);
            var referrer = trip.IsFreelance ? null : await ReferrerAsync(db, client, relation, company.Id, ct);
            // Loyalty is captured before Apply changes it, so the referrer later receives only
            // this trip's move.
            var referrerLoyalty = relation?.Loyalty;
            var softening = await NoteLateAsync(trip, db, s, ct);
            // kept is true only when a late settlement exists and reports EarlyKept.
            kept = softening is not null && softening.EarlyKept;
            // When contacts are off, the confirmation adds a zero delta and no line.
            var confirm = _contacts is { Enabled: true }
                ? ((double delta, string? line))await ConfirmAsync(db, trip, s, lastFlight, ct)
                : (delta: 0.0, line: (string?)null);
            if (confirm.line is not null)
            {
                // The confirmation is folded into softening: either a new softening carrying only
                // its delta and line, or, for example, Loyalty 2.0 plus a delta of 0.5 becomes 2.5
                // with the line appended. Either way it reaches both Apply and the returned lines.
                softening = softening is null
                    ? new LateSoftening(0, confirm.delta, [confirm.line], false, false)
                    : softening with { Loyalty = softening.Loyalty + confirm.delta, Lines = [..softening.Lines, confirm.line] };
            }
            // Timing is scaled only for a moved, clean on-time trip; for example, timing 1.0 with
            // OnTimeSharePercent 50 gives 0.5. The pass-on reward function is supplied only when
            // the trip was passed on and a rewarder exists.
            thanks = ReputationService.Apply(db, company, trip, s.Outcome, s.Penalty, lastFlight, relation,
                _reputation, Now, aircraftType, crewMember, _crewTime, flown, Templates(), cabinEffects, contract,
                client?.LookingUntilUtc, _operators, last,
                softening is { Moved: true } && s.Outcome == TripOutcome.Delivered && !TripRules.LateWithoutReason(trip)
                    ? timing * LateOptions.MoveTime.OnTimeSharePercent / 100.0
                    : timing,
                softening,
                trip.PassedOnById is not null && _passOnRules is { } passOn
                    ? new Func<double, double>(v => PassOnRules.LoyaltyScale(v, passOn))
                    : null,
                client, _charter.Clients.Styles);
            // The booking client's own relation records the trip flown, as the others aboard do.
            if (relation is not null && s.Outcome is not (TripOutcome.Cancelled or TripOutcome.NoShow))
            {
                relation.TripsFlown++;
                relation.LastTripUtc = Now;
                relation.LifetimeSpend += Math.Max(0m, s.Revenue - s.Penalty);
            }
            // The name falls back from client to trip.ClientName to "The client".
            if (thanks is not null)
            {
                var clientName = client?.Name ?? trip.ClientName ?? "The client";
                thanks = LoyalWords.Line(clientName, thanks);
            }

            if (!trip.IsFreelance)
                await PostMissedClientEventAsync(db, trip, s, company.Id, client, ct);

            if (client is not null && !trip.IsFreelance)
                await StartClientStatesAsync(client, trip, s.Outcome, flown, db, ct);

            // The connection that set this up learns whether it was worth passing on, whatever the turn.
            if (referrer is not null && relation is not null && referrerLoyalty is not null)
            {
                // This runs before the call bonus below, so that bonus is not part of the move;
                // for example, loyalty going from 40 to 43 passes 3 to MoveReferrerAsync.
                var was = referrerLoyalty.Value;
                await MoveReferrerAsync(db, referrer, client, relation.Loyalty - was, company.Id, ct);
            }

            // The win-back window opens only when the relation is on a streak of bad trips.
            var tie = _operators?.Ties;
            if (_operators is { Enabled: true } && tie is { Enabled: true } && client is not null
                && relation is not null && relation.BadTripsInARow > 0)
                client.WinBackUntilUtc = Now.AddDays(_operators.Ties.WinBackDays);

            // The client-life effects need the trip to belong to a company; companyId is also used
            // for the complaint and the note.
            if (_clientLife is { Enabled: true } life && trip.CompanyId is { } companyId)
            {
                // 1.0 is neutral when either the crew member or the crew settings are missing; the
                // cancel block below computes the same value again.
                var comfortFactor = crewMember is not null && _crewTime is not null
                    ? CrewRules.ComfortFactor(crewMember.Service, _crewTime)
                    : 1.0;
                // Without passengers there is no comfort rating, so the impression's comfort is
                // null.
                var tripComfort = trip.Pax <= 0
                    ? null
                    : ReputationService.TripComfort(trip, lastFlight, flown, _reputation.Comfort,
                        aircraftType, comfortFactor, crewMember?.Name, last);
                // Late is also true for an on-time outcome that was late without a reason.
                var delivered = s.Outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate;
                var late = s.Outcome == TripOutcome.DeliveredLate || TripRules.LateWithoutReason(trip);
                var impression = new TripImpression(delivered, late,
                    tripComfort?.Rating?.Shown, CabinRequests.FromJson(trip.RequestResultsJson));

                // The complaint-with-notice percent applies only when the early notice was kept,
                // and the voice style multiplier defaults to 1.0 without a client.
                var note = ClientLife.Note(trip, impression, life,
                    softening is { EarlyKept: true } ? LateOptions.ComplaintWithNoticePercent : null,
                    client is null ? 1.0 : ClientStyles.Effect(client, "Voice", "Notes",
                        _charter.Clients.Styles, 1.0, Now));
                if (note is not null)
                {
                    var stamped = note.Line;
                    // Only amendable notes with a client get an answer-by time and a
                    // ClientComplaint row; the row stores the plain line, while notes receive the
                    // stamped one.
                    if (client is not null && ClientLife.Amendable(note, s.Revenue, life))
                    {
                        var answerBy = Now.AddHours(life.Amends.AnswerHours);
                        stamped = ClientLife.AmendableLine(note.Line, answerBy);
                        db.ClientComplaints.Add(new ClientComplaint
                        {
                            CompanyId = companyId, ClientId = client.Id, TripId = trip.Id,
                            ClientName = client.Name, Line = note.Line, TripRevenue = s.Revenue,
                            AnswerByUtc = answerBy, CreatedUtc = Now, UpdatedUtc = Now,
                        });
                    }
                    _news?.Add(companyId, stamped, Now);
                }
                if (relation is not null)
                {
                    // A call is answered only for an on-time trip that was not late without a
                    // reason.
                    if (ClientLife.CallAnswered(trip, s.Outcome == TripOutcome.Delivered
                        && !TripRules.LateWithoutReason(trip), life))
                    {
                        var was = relation.Loyalty;
                        relation.Loyalty = ReputationRules.Move(relation.Loyalty, life.Calls.LoyaltyBonus, _reputation.GainBands);
                        // The tracked reputation event for this trip is patched so its recorded
                        // delta includes the call bonus; for example, a delta of 1.5 with loyalty
                        // moving from 40 to 41.25 becomes 2.75, rounded to two places.
                        if (db.ReputationEvents.Local.LastOrDefault(e => e.TripId == trip.Id) is { LoyaltyDelta: { } acted } memo)
                        {
                            memo.LoyaltyDelta = Math.Round(acted + relation.Loyalty - was, 2);
                            memo.LoyaltyAfter = relation.Loyalty;
                        }
                        // A rescue is recorded only when a weather-caused trip also got its call
                        // answered.
                        if (trip.WeatherCause is not null) RecordRescue(db, trip, companyId);
                    }
                }
                // relation! relies on Refers returning true only when a relation exists; otherwise
                // the next line throws NullReferenceException.
                if (ClientLife.Refers(trip, impression, relation, Now, life, client is null ? 1.0
                    : ClientStyles.Effect(client, "Voice", "Referrals", _charter.Clients.Styles, 1.0, Now)))
                {
                    relation!.ReferralDueUtc = Now;
                    relation.SecondReferralOwed = WordOfMouth.On(life)
                        && WordOfMouth.TwoReferrals(WordOfMouth.Kind(trip, s.Outcome, impression.Late, impression.Comfort, life.WordOfMouth, 0m),
                            relation.Loyalty, life.WordOfMouth);
                    _log.LogInformation("Trip {Route}: {Client} will recommend the company to someone new",
                        Itinerary.Route(trip, " → "), trip.ClientName);
                }
                // Word of mouth runs for every client-life trip, whether or not a referral was
                // just set.
                await WordOfMouthAsync(db, trip, client, relation, s.Outcome, impression, companyId, company,
                    life, ct, referrer?.ClientId, s.Penalty);
            }

            if (_jetCard is not null && client is not null && relation is not null && trip.CompanyId is not null)
                await _jetCard.OfferAfterTripAsync(db, trip, client, relation, company, s.Outcome, ct);

            // Comfort is recomputed here the same way as above, because this block can run when
            // the client-life block did not.
            if (_cancelRules is { Enabled: true } && client is not null && trip.CompanyId is { } owned && !trip.IsFreelance)
            {
                var comfortFactor = crewMember is not null && _crewTime is not null
                    ? CrewRules.ComfortFactor(crewMember.Service, _crewTime)
                    : 1.0;
                var comfort = trip.Pax <= 0
                    ? null
                    : ReputationService.TripComfort(trip, lastFlight, flown, _reputation.Comfort,
                        aircraftType, comfortFactor, crewMember?.Name, last);
                await SettleClientCancelsAsync(db, client, owned, trip, s.Outcome, comfort?.Rating?.Shown, s.Revenue,
                    ct);
            }

            // The clean flag needs an on-time trip with no unexplained lateness and no bad-trip
            // streak; a null relation also counts as clean.
            if (client is not null && trip.CompanyId is { } pilotOwned && !trip.IsFreelance)
                await ApplyCompanyFirmAsync(db, trip, client, pilotOwned, relation, referrerLoyalty,
                    s.Outcome == TripOutcome.Delivered && !TripRules.LateWithoutReason(trip)
                    && relation is not { BadTripsInARow: > 0 }, ct);

            // The company name is left out of the post when rankings are hidden.
            if (_story is not null && client is not null
                && s.Outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate)
                await _story.PostArrivalAsync(db, trip, client,
                    company.RankingsHidden ? null : company.Name, ct);

            // The softening lines are only taken here, so they are lost if softening is null.
            lines = softening?.Lines ?? Array.Empty<string>();
        }

        // Standing is recorded whenever noStanding is false, even when reputation is null or the
        // trip is a ferry.
        if (!noStanding)
            await RecordStandingAsync(db, trip, s, ct, kept);

        // Freelance trips book through SettleTripAsync and return only thanks: they get no
        // settled stamp, no ledger entries from below, and no softening lines or trait remarks.
        if (trip.IsFreelance)
        {
            await SettleTripAsync(db, trip, s, ct);
            return thanks;
        }

        if (_reputation is not null && !trip.IsFerry && trip.ForOperatorId is null && !noStanding)
            traitTip = await PersonalityTipAsync(db, trip, lastFlight, s, ct);

        // SettledUtc is set before goodwill and every ledger entry.
        trip.SettledUtc = Now;
        await SubcharterService.SettleGoodwillAsync(db, trip, s.Outcome, Now, _operators, ct);

        var route = Itinerary.Route(trip, "→");
        // The share of the price collected is passed, clamped to 0–1; for example, 8,000 collected
        // of 10,000 gives 0.8, and a PricePlusBonus of 0 passes 1.
        var jetCardLines = s.Revenue > 0 && trip.IsJetCardCall && _jetCard is not null
            ? await _jetCard.SettleCallAsync(db, trip, route,
                trip.PricePlusBonus > 0 ? Math.Clamp((double)(s.Revenue / trip.PricePlusBonus), 0d, 1d) : 1d, ct)
            : null;
        if (jetCardLines is not null)
        {
            // Revenue becomes the sum of the jet card revenue lines before RecordFlownAsync and
            // the ledger below read it.
            s = s with { Revenue = jetCardLines.Where(l => l.Category == LedgerCategory.CharterRevenue).Sum(l => l.Amount) };
            trip.Revenue = s.Revenue;
        }

        await RecordFlownAsync(db, trip, s, ct);
        await RefundCourierIfTripOffAsync(trip, s, db, ct);

        if (jetCardLines is not null)
        {
            foreach (var cardLine in jetCardLines)
            {
                // CompanyId!.Value throws when the trip has no company; every entry below does the
                // same.
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = cardLine.Category,
                    Amount = cardLine.Amount, Description = cardLine.Description, TripId = trip.Id,
                });
            }
        }

        // The change fee, excise and owner share are booked only when there is positive revenue.
        if (s.Revenue > 0)
        {
            // Jet card trips skip this entry because their revenue lines were already added above.
            if (jetCardLines is null)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.CharterRevenue,
                    Amount = s.Revenue, Description = "Charter " + route + ", " + trip.ClientName + AgreedTimeNote(trip),
                    TripId = trip.Id,
                });
            }
            if (trip.ChangeFeeAmount > 0)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.CharterRevenue,
                    Amount = trip.ChangeFeeAmount,
                    Description = $"Change fee {route}, {trip.ClientName}: the new time they asked for",
                    TripId = trip.Id,
                });
            }

            // In the jet card case s.Revenue already equals this sum, so both branches give the
            // same base; the change fee stays out of it.
            var taxable = jetCardLines is null
                ? s.Revenue
                : jetCardLines.Where(l => l.Category == LedgerCategory.CharterRevenue).Sum(l => l.Amount);
            // Excise is charged only when every stop is domestic; the collected and remitted
            // entries cancel each other to zero.
            var excise = Itinerary.AllStops(trip, ExciseTax.IsDomestic) ? ExciseTax.Amount(taxable, _money) : 0m;
            if (excise > 0)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.ExciseCollected,
                    Amount = excise,
                    Description = string.Create(CultureInfo.InvariantCulture,
                        $"Federal excise tax collected ({_money.ExciseTaxPercent:0.#}%) {route}"),
                    TripId = trip.Id,
                });
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.ExciseRemitted,
                    Amount = -excise, Description = "Federal excise tax remitted " + route, TripId = trip.Id,
                });
            }

            // The owner share is worked out on the taxable revenue plus the change fee, and booked
            // only when one is returned.
            if (_managementRules is not null
                && await ManagementService.CommitTenureFlownAsync(trip, taxable + trip.ChangeFeeAmount, db, Now,
                    route, ct) is { } share)
                db.LedgerEntries.Add(share);
        }

        // Monthly shares for owner trips are booked even when revenue is zero.
        if (_managementRules is not null && trip.IsOwnerTrip)
            await ManagementService.MonthlySharesAsync(db, trip, route, Now, _managementRules, ct);

        // Penalties are booked as negative amounts.
        if (s.Penalty > 0)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.Penalty,
                Amount = -s.Penalty, Description = $"{s.Outcome} {route}", TripId = trip.Id,
            });
        }

        // A credit the client was given for an earlier complaint comes off this trip's bill, one at a time.
        if (s.Revenue > 0 && trip.ClientId is { } creditClient)
        {
            // Credits are taken oldest first, excluding any complaint raised on this same trip.
            var credits = await db.ClientComplaints
                .Where(c => c.ClientId == creditClient && c.TripId != trip.Id
                            && c.Answer == ComplaintAnswer.Credit && c.CreditLeft > 0)
                .OrderBy(c => c.CreatedUtc)
                .ToListAsync(ct);
            foreach (var complaint in credits)
            {
                // Credits with nothing usable now are skipped; the break after the first credit
                // used means at most one credit comes off each trip.
                var used = ClientLife.CreditUsed(complaint, s.Revenue, Now);
                if (used <= 0) continue;

                complaint.CreditLeft -= used;
                complaint.UpdatedUtc = Now;
                var creditRelation = await ClientRelations.RelationAsync(db, creditClient, trip.CompanyId!.Value, ct);
                // Lifetime spend is reduced and floored at zero; yearly spend is reduced only in
                // the current trip year and only when the firm is not paying.
                creditRelation.LifetimeSpend = Math.Max(0m, creditRelation.LifetimeSpend - used);
                var creditedClient = trip.Client ?? await db.Clients.FindAsync([creditClient], ct);
                if (creditedClient is not null && creditedClient.TripYear == Now.Year
                    && !await FirmSpend.FirmPaysAsync(db, trip, ct))
                    creditedClient.SpentThisYear = Math.Max(0m, creditedClient.SpentThisYear - used);
                // The credit is booked as a negative Penalty entry; its "Credit used " prefix is
                // what the late-credit check below searches for.
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.Penalty,
                    Amount = -used, Description = "Credit used " + route + ", " + trip.ClientName, TripId = trip.Id,
                });
                await RemedyOnCardAsync(db, trip, used, ct);
                break;
            }
        }

        // The late credit applies only if no complaint credit was booked for this trip in the
        // tracked entries, so a trip gets one credit or the other, never both.
        if (s.Revenue > 0 && trip.ClientId is { } lateClient
            && !db.LedgerEntries.Local.Any(e => e.TripId == trip.Id && e.Description.StartsWith("Credit used ")))
            await ApplyOutcomeAsync(db, lateClient, trip, s.Revenue, route, ct);

        // Remarks are gathered in order: thanks, then softening lines, then trait remarks, then
        // the tip line.
        var said = new List<string>();
        if (thanks is not null) said.Add(thanks);
        said.AddRange(lines);
        var who = trip.ClientName ?? "The client";
        said.AddRange(traitTip.Item2.Select(l => LoyalWords.Line(who, l)));
        // The tip is booked as revenue without the positive-revenue guard.
        if (traitTip.Item1 is { } tip)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = LedgerCategory.CharterRevenue,
                Amount = tip.Amount, Description = $"Tip from {who}, {route}: {tip.Words}", TripId = trip.Id,
            });
            said.Add($"{who} tipped {Usd.Text(tip.Amount)}: {tip.Words}.");
        }
        // Null means nothing was said.
        return said.Count == 0 ? null : string.Join('\n', said);
    }

    /// <summary>Books the operator's standing for a trip flown on its behalf, a sold movement or a
    /// freelance gig: flown, late, missed or called off. A late notice kept early counts as told ahead.</summary>
    private async Task RecordStandingAsync(SaveDbContext db, Trip trip, TripSettlement s, CancellationToken ct, bool toldAhead)
    {
        var gig = trip.ForOperatorId is null;
        if (_relations is null || trip.CompanyId is not { } companyId
            || (trip.ForOperatorId ?? (trip.IsFreelance ? trip.OperatorId : null)) is not { } operatorId) return;
        var kind = s.Outcome switch
        {
            TripOutcome.Delivered => gig ? RelationKinds.GigFlown : RelationKinds.OverflowFlown,
            TripOutcome.DeliveredLate => gig ? RelationKinds.GigLate : RelationKinds.OverflowLate,
            TripOutcome.NoShow => gig ? RelationKinds.GigMissed : RelationKinds.OverflowMissed,
            TripOutcome.Cancelled when !gig => RelationKinds.OverflowCancelled,
            _ => null,
        };
        if (kind is not null)
            await _relations.RecordAsync(db, companyId, operatorId, kind, trip.Id.ToString("N"),
                Itinerary.Route(trip, " → "), Now, toldAhead, ct);
    }
}
