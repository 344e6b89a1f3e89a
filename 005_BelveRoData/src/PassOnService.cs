/*
 * Rival operators passing booked trips to the companies around them (p.162-165). RunAsync is the
 * world's pass: it lapses offers whose time is up, draws for every trip an operator holds whether
 * and when it is passed on (one seeded stream per trip, so a trip draws the same every pass), and
 * once a drawn trip's moment comes offers it to each company with an aircraft in reach, partners
 * first, within the caps. OffersAsync, AcceptAsync and RejectAsync are the company's side: the
 * open offers with the aircraft that could fly them, taking one (the trip becomes the company's
 * booking, and the operator's client may not be courted for a while), and turning one down.
 * HoldAsync answers whether such a hold still keeps a company from a client.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>What one pass-on pass did: the offer lines sent to companies, one per offer made.</summary>
public sealed record PassOnRun(IReadOnlyList<string> Hired, int Lapsed);

/// <summary>Operators' overflow: trips passed on to companies, and the company's answers.</summary>
public sealed class PassOnService(
    IDbContextFactory<SaveDbContext> saves, TripService trips, FleetService fleet,
    PassOnOptions options, SubcharterOptions subcharters, OperatorOptions operators,
    CharterOptions charters, EconomyOptions economy, TimeProvider time, ILogger<PassOnService> logger,
    GameLock? game = null, OperatorRelationStore? standings = null, ReputationOptions? reputation = null,
    CompanyNewsLog? news = null) : IPassOnService
{
    private readonly GameLock _game = game ?? new GameLock();

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The world's pass: lapse, draw, offer. Returns the offer lines sent, which the newsroom
    /// counts as the operators' overflow.
    /// </summary>
    public async Task<PassOnRun> RunAsync(DateTime now, CancellationToken ct = default)
    {
        if (!options.Enabled) return new PassOnRun([], 0);
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saves.CreateDbContextAsync(ct);

        // Offers whose answer window closed, or whose trip is now inside the near notice, lapse.
        var open = await db.PassOnOffers.IgnoreQueryFilters().Where(o => o.Status == PassOnStatus.Open).ToListAsync(ct);
        var openTrips = await db.Trips.IgnoreQueryFilters().Where(t => open.Select(o => o.TripId).Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, ct);
        var lapsed = 0;
        foreach (var o in open)
        {
            if (o.ExpiresUtc > now && openTrips.TryGetValue(o.TripId, out var ot)
                && ot.OperatorId == o.OperatorId && PassOnRules.StillOffered(TripRules.DepartsUtc(ot), now, options))
                continue;
            o.Status = PassOnStatus.Lapsed;
            o.AnsweredUtc = now;
            lapsed++;
        }

        // Every trip an operator holds and has not passed on yet draws its moment and reason.
        var held = await db.Trips.IgnoreQueryFilters()
            .Where(t => t.OperatorId != null && t.Status == TripStatus.Taken && t.PassedOnById == null)
            .ToListAsync(ct);
        foreach (var t in held.Where(t => t.PassOnAtUtc is null))
        {
            var style = operators.Rivals.Enabled ? Rivals.StyleOf(t.OperatorId!.Value, operators.Rivals) : OperatorStyle.Standard;
            var draw = PassOnRules.Draw(t.TakenUtc ?? t.PostedUtc, TripRules.DepartsUtc(t),
                PassOnRules.FailPercent(style, subcharters), new Random(t.Id.GetHashCode()), options);
            if (draw is null) continue;
            t.PassOnAtUtc = draw.AtUtc;
            t.PassOnReason = draw.Reason.ToString();
        }

        // A trip whose moment has come goes to the companies in reach, in their turn.
        var offered = await db.PassOnOffers.IgnoreQueryFilters().Select(o => o.TripId).Distinct().ToListAsync(ct);
        var lines = new List<string>();
        var companies = await db.Companies.IgnoreQueryFilters().Where(c => c.DeletedUtc == null).ToListAsync(ct);
        foreach (var t in held.Where(t => t.PassOnAtUtc <= now && !offered.Contains(t.Id)
                                          && PassOnRules.StillOffered(TripRules.DepartsUtc(t), now, options)))
        {
            var departs = TripRules.DepartsUtc(t);
            var reach = new List<(Company Company, RelationStanding Standing)>();
            foreach (var c in companies)
            {
                if (!await InReachAsync(db, c.Id, t, now, ct)) continue;
                reach.Add((c, standings is null ? RelationStanding.Neutral
                    : (await standings.OfAsync(db, c.Id, t.OperatorId!.Value, now, ct)).Standing));
            }
            var partnerFits = reach.Any(r => r.Standing == RelationStanding.Partner);
            foreach (var (c, standing) in reach)
            {
                var partner = standing == RelationStanding.Partner;
                if (!PassOnRules.OfferedNow(OperatorRelations.PassOnTurn(standing), t.PassOnAtUtc!.Value, partnerFits, now, options))
                    continue;
                var weekAgo = now.AddDays(-7);
                var openNow = await db.PassOnOffers.IgnoreQueryFilters().CountAsync(o => o.CompanyId == c.Id && o.Status == PassOnStatus.Open, ct);
                var inWeek = await db.PassOnOffers.IgnoreQueryFilters().CountAsync(o => o.CompanyId == c.Id && o.OfferedUtc >= weekAgo, ct);
                if (!PassOnRules.WithinCaps(openNow, inWeek, options)) continue;
                var offer = new PassOnOffer
                {
                    CompanyId = c.Id,
                    TripId = t.Id,
                    OperatorId = t.OperatorId!.Value,
                    OperatorName = t.TakenByOperatorName ?? t.OperatorName ?? "",
                    Reason = Enum.TryParse<PassOnReason>(t.PassOnReason, out var why) ? why : PassOnReason.Aircraft,
                    Price = t.Price,
                    Partner = partner,
                    OfferedUtc = now,
                    ExpiresUtc = PassOnRules.ExpiresUtc(now, departs, charters.Bookings.MinLeadHours, options),
                    Status = PassOnStatus.Open,
                    ClientId = t.ClientId,
                };
                db.PassOnOffers.Add(offer);
                var line = PassOnRules.OfferLine(offer.OperatorName, Route(t), departs, offer.Price, offer.ExpiresUtc);
                news?.Add(c.Id, line, now);
                lines.Add(line);
            }
        }
        await db.SaveChangesAsync(ct);
        if (lines.Count > 0 || lapsed > 0)
            logger.LogInformation("Pass-ons: {Offers} offered, {Lapsed} lapsed", lines.Count, lapsed);
        return new PassOnRun(lines, lapsed);
    }

    public async Task<IReadOnlyList<PassOnOfferInfo>> OffersAsync(CancellationToken ct = default)
    {
        var now = Now;
        await using var db = await saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var offers = await db.PassOnOffers.AsNoTracking()
            .Where(o => o.CompanyId == company.Id && o.Status == PassOnStatus.Open)
            .OrderBy(o => o.ExpiresUtc).ToListAsync(ct);
        var jets = await db.Aircraft.AsNoTracking().Include(a => a.Type).Where(a => a.CompanyId == company.Id).ToListAsync(ct);
        var result = new List<PassOnOfferInfo>();
        foreach (var o in offers)
        {
            var t = await db.Trips.AsNoTracking().IgnoreQueryFilters().FirstOrDefaultAsync(x => x.Id == o.TripId, ct);
            if (t is null) continue;
            var departs = TripRules.DepartsUtc(t);
            var aircraft = new List<PassOnAircraft>();
            foreach (var a in jets)
                aircraft.Add(await CandidateAsync(a, t, now, ct));
            var (missFee, missCost) = Miss(t);
            var hold = PassOnRules.HoldUntilUtc(departs.AddHours(t.EstimatedBlockHours), options);
            result.Add(new PassOnOfferInfo(o.Id, o.OperatorId, o.OperatorName,
                o.Partner ? nameof(RelationStanding.Partner) : nameof(RelationStanding.Neutral), PassOnRules.ReasonWords(o.Reason),
                PassOnRules.OfferLine(o.OperatorName, Route(t), departs, o.Price, o.ExpiresUtc),
                t.OriginIcao, t.DestinationIcao, departs, t.Pax, o.Price, o.ExpiresUtc, o.Status,
                missFee, missCost, PassOnRules.HoldWords(o.OperatorName, hold), aircraft));
        }
        return result;
    }

    public async Task<PassOnResult> AcceptAsync(Guid offerId, Guid aircraftId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        var now = Now;
        await using var db = await saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var offer = await db.PassOnOffers.FirstOrDefaultAsync(o => o.Id == offerId && o.CompanyId == company.Id, ct);
        if (offer is not { Status: PassOnStatus.Open })
            return new PassOnResult(false, "That offer isn't open any more.");
        var trip = await db.Trips.IgnoreQueryFilters().FirstOrDefaultAsync(t => t.Id == offer.TripId, ct);
        if (trip is null || trip.OperatorId != offer.OperatorId || offer.ExpiresUtc <= now
            || !PassOnRules.StillOffered(TripRules.DepartsUtc(trip), now, options))
        {
            offer.Status = PassOnStatus.Gone;
            offer.AnsweredUtc = now;
            await db.SaveChangesAsync(ct);
            return new PassOnResult(false, "The operator's trip has gone: it's too late to fly it for them.");
        }
        var jet = await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == aircraftId && a.CompanyId == company.Id, ct);
        if (jet is null) return new PassOnResult(false, "That aircraft isn't in your fleet.");
        var candidate = await CandidateAsync(jet, trip, now, ct);
        if (candidate.Blockers.Count > 0) return new PassOnResult(false, string.Join(" ", candidate.Blockers));

        var problems = await trips.BookPassedOnAsync(db, trip, jet, company, offer.OperatorId, offer.OperatorName, ct);
        offer.Status = PassOnStatus.Accepted;
        offer.AnsweredUtc = now;
        offer.AircraftId = jet.Id;
        offer.HoldUntilUtc = PassOnRules.HoldUntilUtc(TripRules.DepartsUtc(trip).AddHours(trip.EstimatedBlockHours), options);
        // Every other company's offer of the same trip is gone now.
        foreach (var other in await db.PassOnOffers.IgnoreQueryFilters()
                     .Where(o => o.TripId == trip.Id && o.Id != offer.Id && o.Status == PassOnStatus.Open).ToListAsync(ct))
        {
            other.Status = PassOnStatus.Gone;
            other.AnsweredUtc = now;
        }
        await db.SaveChangesAsync(ct);
        var line = PassOnRules.AcceptedLine(offer.OperatorName, trip.ClientName, Route(trip));
        return new PassOnResult(true, problems.Count == 0 ? line : line + " " + string.Join(" ", problems));
    }

    public async Task<PassOnResult> RejectAsync(Guid offerId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var offer = await db.PassOnOffers.FirstOrDefaultAsync(o => o.Id == offerId && o.CompanyId == company.Id, ct);
        if (offer is not { Status: PassOnStatus.Open })
            return new PassOnResult(false, "That offer isn't open any more.");
        offer.Status = PassOnStatus.Declined;
        offer.AnsweredUtc = Now;
        await db.SaveChangesAsync(ct);
        return new PassOnResult(true, $"You turned down {offer.OperatorName}'s trip.");
    }

    /// <summary>
    /// The operator and the end of a pass-on hold that still keeps the company from courting the
    /// client; null when none binds.
    /// </summary>
    public static async Task<(string, DateTime)?> HoldAsync(SaveDbContext db, Guid companyId, Guid clientId,
        DateTime now, CancellationToken ct)
    {
        var hold = await db.PassOnOffers.IgnoreQueryFilters().AsNoTracking()
            .Where(o => o.CompanyId == companyId && o.ClientId == clientId && o.Status == PassOnStatus.Accepted
                        && o.HoldUntilUtc != null && o.HoldUntilUtc > now)
            .OrderByDescending(o => o.HoldUntilUtc)
            .Select(o => new { o.OperatorName, o.HoldUntilUtc })
            .FirstOrDefaultAsync(ct);
        return hold is null ? null : (hold.OperatorName, hold.HoldUntilUtc!.Value);
    }

    /// <summary>Whether any of the company's aircraft can be at the trip's origin in time.</summary>
    private async Task<bool> InReachAsync(SaveDbContext db, Guid companyId, Trip t, DateTime now, CancellationToken ct)
    {
        var jets = await db.Aircraft.IgnoreQueryFilters().AsNoTracking().Include(a => a.Type)
            .Where(a => a.CompanyId == companyId).ToListAsync(ct);
        using var scope = CompanyScope.For(companyId);
        foreach (var a in jets)
            if ((await CandidateAsync(a, t, now, ct)).Blockers.Count == 0)
                return true;
        return false;
    }

    /// <summary>One aircraft against a passed-on trip: its ferry to the origin and what stops it.</summary>
    private async Task<PassOnAircraft> CandidateAsync(Aircraft a, Trip t, DateTime now, CancellationToken ct)
    {
        var departs = TripRules.DepartsUtc(t);
        var blockers = new List<string>();
        double nm = 0, hours = 0;
        decimal cost = 0;
        if (a.LocationIcao != t.OriginIcao)
        {
            var (quote, problem) = await fleet.QuoteFerryAsync(a.Id, t.OriginIcao, ct);
            if (quote is null) blockers.Add(problem ?? $"{a.Registration} can't get to {t.OriginIcao}.");
            else (nm, hours, cost) = (quote.DistanceNm, quote.BlockHours, quote.FeeUsd);
        }
        if (blockers.Count == 0 && !PassOnRules.InReach(nm, hours, now, departs, options))
            blockers.Add($"{a.Registration} can't be at {t.OriginIcao} {options.ThereBeforeHours:0.#} h before it leaves.");
        if (a.Type is { MaxPax: { } seats } type && seats < t.Pax)
            blockers.Add($"The {type.DisplayName} seats {seats}, and {t.Pax} are flying.");
        return new PassOnAircraft(a.Id, a.Registration, a.Type?.DisplayName ?? "", a.LocationIcao, nm, hours, cost,
            PassOnRules.ThereAtUtc(now, hours), blockers);
    }

    /// <summary>What missing the trip costs: the fee and the words for it.</summary>
    private (decimal Fee, string Cost) Miss(Trip t)
    {
        var percent = TripRules.MissFeePercent(economy);
        var fee = Math.Round(TripRules.FeeBase(t) * percent / 100, 0, MidpointRounding.AwayFromZero);
        var loyalty = reputation?.LoyaltyDelta.GetValueOrDefault("NoShow") ?? 0;
        var rep = reputation?.OutcomeDelta.GetValueOrDefault("NoShow") ?? 0;
        return (fee, $"{percent:0}% of the price ({Usd.Text(fee)})"
            + (loyalty != 0 ? $", the client's loyalty {loyalty:+0;−0}" : "")
            + (rep != 0 ? $", reputation {rep:+0;−0}" : ""));
    }

    private static string Route(Trip t) => t.OriginIcao + " → " + t.DestinationIcao;
}
