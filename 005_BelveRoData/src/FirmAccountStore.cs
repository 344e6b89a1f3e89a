/*
 * Keeps the per-company records of a firm's people and the watch placed on them after a takeover,
 * all read and changed through one SaveDbContext. StandingsAsync sums loyalty per open company,
 * and PutAtRiskAsync turns those figures and held travel agreements into new watch rows.
 * ExpireAsync and AfterTripAsync later settle those rows, and both hand a loss to LoseAsync, which
 * lowers loyalty and moves the desk to another company or operator. The news methods only post. No
 * method here calls SaveChangesAsync, so every change stays tracked on the context until the
 * caller saves it.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// Firm accounts: the standings a firm's people hold with each company, the watch put on them
/// after a takeover, and what losing one costs. The rules live in <see cref="Firms"/>; this is
/// the state they act on, refreshed over the hour and a trip at a time.
/// </summary>
public static class FirmAccountStore
{
    /// <summary>A firm has won a company's preference: its branch is the first call. News posts.</summary>
    public const string PreferredKind = "account.preferred";

    /// <summary>A firm has opened a branch for a company's people, somewhere other than its home port.</summary>
    public const string OfficeKind = "account.office";

    /// <summary>
    /// What a firm's people are worth to each company: the number the contest compares, one row per
    /// open company any of them has flown for.
    /// </summary>
    public static async Task<List<Standing>> StandingsAsync(SaveDbContext save, Guid firmId,
        AccountsOptions o, CancellationToken ct)
    {
        // Retired people are not filtered out here, unlike in BookerAsync, so a retired
        // traveller's relations still count toward the standing.
        var travellers = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId == firmId)
            .Select(c => c.Id)
            .ToListAsync(ct);
        // With no travellers there can be no relations, so the relation query is skipped entirely.
        if (travellers.Count == 0) return [];

        // This stays an IQueryable and is composed into the next query as a subquery, so closed
        // companies are excluded in the database without a separate round trip.
        var open = save.Companies.IgnoreQueryFilters(["Company"]).Where(c => c.DeletedUtc == null).Select(c => c.Id);
        // The named "Company" query filter is switched off so relations with every company are
        // read. Only relations with at least one trip, not dormant, and at an open company are
        // kept.
        var rows = await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => travellers.Contains(r.ClientId) && r.TripsFlown > 0 && !r.IsDormant
                && open.Contains(r.CompanyId))
            .Select(r => new { r.CompanyId, r.Loyalty })
            .ToListAsync(ct);

        // Rows are grouped per company, and Firms.Standing turns each group's loyalty list into
        // one value. For example, three relations at one company give a row with TravellersFlown 3
        // and Open from Firms.IsOpen(3, o). The highest values come first, and ties are ordered by
        // company id so the order is stable.
        return rows
            .GroupBy(r => r.CompanyId)
            .Select(g => new Standing(g.Key, Firms.Standing(g.Select(r => r.Loyalty).ToList(), o), g.Count(),
                Firms.IsOpen(g.Count(), o)))
            .OrderByDescending(s => s.Value)
            .ThenBy(s => s.CompanyId)
            .ToList();
    }

    /// <summary>
    /// Who among a firm's active people the company thinks most of: the one who books with it.
    /// Null where none of them has a standing there.
    /// </summary>
    public static async Task<Guid?> BookerAsync(SaveDbContext save, Guid firmId, Guid companyId, CancellationToken ct)
    {
        // Only people who are not retired are candidates to book.
        var travellers = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId == firmId && c.RetiredUtc == null)
            .Select(c => c.Id)
            .ToListAsync(ct);
        // The highest loyalty wins, and a tie goes to the lower ClientId. The cast to Guid? makes
        // an empty result null rather than Guid.Empty. Unlike StandingsAsync, there is no
        // trips-flown requirement here.
        return await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(r => r.CompanyId == companyId && travellers.Contains(r.ClientId) && !r.IsDormant)
            .OrderByDescending(r => r.Loyalty)
            .ThenBy(r => r.ClientId)
            .Select(r => (Guid?)r.ClientId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// Who runs a firm's operation day to day: the busiest of its operators, by who usually takes
    /// from it. Null where no such pairing has been fought out yet.
    /// </summary>
    public static async Task<(Guid Id, string Name)?> BuyerOperatorAsync(SaveDbContext save, Guid headId, CancellationToken ct)
    {
        // The family is the head firm plus the firms whose parent is the head, one level deep
        // only.
        var group = save.Firms.Where(f => f.Id == headId || f.ParentFirmId == headId).Select(f => f.Id);
        // Counts the family's people by their usual operator, so the operator used by the most
        // people comes first, with ties broken by operator id.
        var tally = await save.Clients.AsNoTracking()
            .Where(c => c.FirmId != null && group.Contains(c.FirmId.Value) && c.UsualOperatorId != null)
            .GroupBy(c => c.UsualOperatorId.Value)
            .Select(g => new { Id = g.Key, N = g.Count() })
            .OrderByDescending(x => x.N).ThenBy(x => x.Id)
            .ToListAsync(ct);
        // Candidates are tried in tally order, one query each, and the first that has not folded
        // wins. For example, with a tally of A:5 (folded) and B:3, the result is B.
        foreach (var t in tally)
        {
            var name = await save.Operators.AsNoTracking()
                .Where(op => op.Id == t.Id && op.FoldedUtc == null)
                .Select(op => op.Name).FirstOrDefaultAsync(ct);
            if (name != null) return (t.Id, name);
        }
        return null;
    }

    /// <summary>
    /// Used for the preferred-hold length when a caller passes no FirmLifeOptions.
    /// </summary>
    private static readonly FirmTakeoverOptions DefaultTakeover = new();

    /// <summary>
    /// Watches whose time has run out, at most <paramref name="max"/> a pass: resolved quietly where
    /// the company is closed or the watch lapsed, lost otherwise. Returns the headline lines, by company.
    /// </summary>
    public static async Task<List<(Guid CompanyId, string Line)>> ExpireAsync(SaveDbContext save, AccountsOptions o,
        ReputationOptions reputation, DateTime now, CancellationToken ct, int max = 200,
        FirmLifeOptions life = null)
    {
        var lines = new List<(Guid CompanyId, string Line)>();
        // When accounts are switched off, watches are left untouched, however overdue.
        if (!o.Enabled) return lines;

        // Takes watches whose end time is not in the future, oldest first, capped at max. A larger
        // backlog drains over later passes.
        var ended = await save.FirmAccounts.IgnoreQueryFilters(["Company"])
            .Where(a => a.Risk == AccountRisk.AtRisk && !(a.AtRiskUntilUtc >= now))
            .OrderBy(a => a.AtRiskUntilUtc)
            .Take(max)
            .ToListAsync(ct);

        // A company that is closed is no contest: the watch resolves away without a word, as
        // a leg's passengers stop chasing a flight that was taken off.
        var companyIds = ended.Select(a => a.CompanyId).Distinct().ToList();
        // Skips the query when nothing ended, and uses a set so each account's company check is a
        // direct lookup.
        var open = companyIds.Count == 0
            ? []
            : (await save.Companies.AsNoTracking().IgnoreQueryFilters(["Company"])
                .Where(c => companyIds.Contains(c.Id) && c.DeletedUtc == null)
                .Select(c => c.Id).ToListAsync(ct)).ToHashSet();

        foreach (var account in ended)
        {
            // Every ended watch is stamped, whichever way it resolves.
            account.UpdatedUtc = now;
            // A closed company or a lapsed watch resolves as Quiet: no loyalty loss, no desk move,
            // no line.
            if (!open.Contains(account.CompanyId) || Firms.Lapses(account, now, o))
            {
                Firms.Resolve(account, AccountRisk.Lapsed, now);
                continue;
            }

            // The account is marked Lost before the loss work runs. If the firm row is missing, it
            // stays Lost with no line.
            Firms.Resolve(account, AccountRisk.Lost, now);

            var firm = await save.Firms.FirstOrDefaultAsync(f => f.Id == account.FirmId, ct);
            if (firm == null) continue;

            // LoseAsync returns the name of the company or operator that took the desk, or null.
            // Null picks the wording about too few people flying in time.
            var to = await LoseAsync(save, firm, account.CompanyId, o, reputation, now, ct, life);
            lines.Add((account.CompanyId,
                Firms.LostLine(firm.Name, to == null ? "too few of its people flew with you in time" : $"to {to}", o)));
        }

        return lines;
    }

    /// <summary>
    /// A trip at this company just landed (or was written off), and it may settle a standing that
    /// is on watch. Returns the headline line when the standing is kept or lost over it; null otherwise.
    /// </summary>
    public static async Task<string> AfterTripAsync(SaveDbContext save, Firm firm, Guid companyId,
        bool good, AccountsOptions o, ReputationOptions reputation, DateTime now, CancellationToken ct,
        FirmLifeOptions life = null)
    {
        // AtRiskAsync returns the pair's account in any state, so the Risk check is what limits
        // this to open watches.
        var account = await AtRiskAsync(save, firm.Id, companyId, ct);
        if (account == null || account.Risk != AccountRisk.AtRisk) return null;

        // One that has already lapsed settles in ExpireAsync: it must not be resolved here first.
        if (Firms.Lapses(account, now, o)) return null;

        // Only Kept and Lost produce a line. Any other verdict returns null, though the account is
        // still stamped.
        var verdict = Firms.AfterTrip(account, good, now, o);
        account.UpdatedUtc = now;

        switch (verdict)
        {
            case AccountRisk.Kept:
                return Firms.KeptLine(firm.Name);

            case AccountRisk.Lost:
                // The loss work is the same as in ExpireAsync, and only the wording adds that a
                // trip went wrong.
                var to = await LoseAsync(save, firm, companyId, o, reputation, now, ct, life);
                return Firms.LostLine(
                    firm.Name, to == null ? "after a trip that went wrong" : $"to {to}, after a trip that went wrong", o);
        }

        return null;
    }

    /// <summary>
    /// The company closed: the firms that preferred it stop, and the books carrying its people are
    /// closed quietly, with no reputation charged: the company is gone, not the standard.
    /// </summary>
    public static async Task CloseCompanyAsync(SaveDbContext save, Guid companyId, DateTime now, CancellationToken ct)
    {
        // Every firm preferring the closed company drops the preference and its start time, and is
        // stamped.
        foreach (var f in await save.Firms.Where(f => f.PreferredCompanyId == companyId).ToListAsync(ct))
        {
            f.PreferredCompanyId = null;
            f.PreferredSinceUtc = null;
            f.UpdatedUtc = now;
        }

        // Every book on watch closes quietly, and the rivals' offers for the company lapse.
        var books = await save.FirmAccounts.IgnoreQueryFilters(["Company"])
            .Where(a => a.CompanyId == companyId && a.Risk == AccountRisk.AtRisk)
            .ToListAsync(ct);
        // Watches resolve Quiet without LoseAsync, so no loyalty is charged and no desk moves.
        foreach (var account in books)
        {
            Firms.Resolve(account, AccountRisk.Lapsed, now);
            account.UpdatedUtc = now;
        }

        // Open rival offers for the company are marked Lapsed and given an answer time.
        foreach (var offer in await save.RivalOffers.IgnoreQueryFilters(["Company"])
                     .Where(o => o.CompanyId == companyId && o.Status == RivalOfferStatus.Open).ToListAsync(ct))
        {
            offer.Status = RivalOfferStatus.Lapsed;
            offer.AnsweredUtc = now;
        }
    }

    /// <summary>
    /// A firm wins the prize company's preference, in public. Airport-scoped to the firm's home port.
    /// </summary>
    public static async Task PostPreferredAsync(SaveDbContext save, Newswire newswire, Firm firm,
        Guid companyId, AccountsOptions o, DateTime now, CancellationToken ct)
    {
        // Nothing posts without a newswire, with accounts or their news switched off, or when the
        // firm has no home ICAO to scope the post to.
        if (newswire == null || o is not { Enabled: true } || o.News is not { Enabled: true } || firm.HqIcao.Length == 0)
            return;

        // RankingsHidden is read alongside the name so PublicOperator can decide how the company
        // is shown.
        var prize = await save.Companies.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(c => c.Id == companyId)
            .Select(c => new { c.Name, c.RankingsHidden }).FirstOrDefaultAsync(ct);
        if (prize == null) return;

        var line = Firms.PreferredPublicLine(
            Firms.PublicName(firm, Firms.DiscretionOf(firm, newswire.Options.ClientStories)),
            Firms.PublicOperator(prize.Name, prize.RankingsHidden));
        // An empty region id becomes null. The ident combines firm, company and the day, so posts
        // for the same pair on the same day share one ident.
        await newswire.PostAsync(save, NewsPost.Airport(firm.HqIcao, firm.RegionId.Length > 0 ? firm.RegionId : null, PreferredKind, line,
            key: $"{PreferredKind}:{firm.Id:N}:{companyId:N}:{now:yyyyMMdd}") with
        { Weight = o.News.Weight, AtUtc = now }, ct);
    }

    /// <summary>
    /// A firm opens a branch at a port other than its home, named in public. Posted once per firm
    /// per port, by its ident.
    /// </summary>
    public static async Task PostOfficeAsync(SaveDbContext save, Newswire newswire, Firm firm,
        string place, string icao, AccountsOptions o, DateTime now, CancellationToken ct)
    {
        if (newswire == null || o is not { Enabled: true } || o.News is not { Enabled: true } || icao.Length == 0)
            return;

        var line = Firms.OfficePublicLine(
            Firms.PublicName(firm, Firms.DiscretionOf(firm, newswire.Options.ClientStories)), place, icao);
        // The ident has no day part, so every post for a firm at a port carries the same ident. No
        // region is passed.
        await newswire.PostAsync(save, NewsPost.Airport(icao, null, OfficeKind, line, key: $"{OfficeKind}:{firm.Id:N}:{icao}") with
        { Weight = o.News.Weight, AtUtc = now }, ct);
    }

    /// <summary>One company's worth of a firm's people: what the players in the contest know too.</summary>
    /// <param name="Open">Flying for them at all: someone leaves the company, the same way.</param>
    public sealed record Standing(Guid CompanyId, double Value, int TravellersFlown, bool Open);

    /// <summary>
    /// The work a loss costs: the firm's people think less of the company, a preference for it ends,
    /// and the desk moves: to the head office's preferred company, else to the family's busiest
    /// operator, else to a steady pick among the operators of the firm's region. Returns who moved,
    /// or null if no one stepped up.
    /// </summary>
    public static async Task<string> LoseAsync(SaveDbContext save, Firm firm, Guid companyId,
        AccountsOptions o, ReputationOptions reputation, DateTime now, CancellationToken ct,
        FirmLifeOptions life = null)
    {
        // Loaded with tracking, and including retired people, because their operator fields may be
        // rewritten below.
        var travellers = await save.Clients.Where(c => c.FirmId == firm.Id).ToListAsync(ct);
        foreach (var c in travellers)
        {
            var loved = await ClientRelations.RelationOrNullAsync(save, c.Id, companyId, ct);
            if (loved != null)
            {
                // Math.Abs then negation makes the move downward whatever sign LostLoyalty is
                // configured with: 5 and -5 both move by -5. A null reputation passes null bands.
                loved.Loyalty = ReputationRules.Move(loved.Loyalty, -Math.Abs(o.LostLoyalty),
                    reputation?.GainBands);
                loved.UpdatedUtc = now;
            }
        }

        // The firm's preference is cleared only when it was for the company just lost.
        if (firm.PreferredCompanyId == companyId)
        {
            firm.PreferredCompanyId = null;
            firm.PreferredSinceUtc = null;
        }

        // The desk moves within the family only when the firm has a parent and that parent row
        // exists.
        if (firm.ParentFirmId is { } headId &&
            await save.Firms.FirstOrDefaultAsync(f => f.Id == headId, ct) is { } head)
        {
            var open = save.Companies.IgnoreQueryFilters(["Company"]).Where(c => c.DeletedUtc == null);
            var preferredId = head.PreferredCompanyId;
            // The head's preference counts only if it is a different company and still open.
            // Otherwise prefers stays null.
            var prefers = preferredId is { } p && p != companyId
                ? await open.Where(c => c.Id == p).Select(c => c.Name).FirstOrDefaultAsync(ct)
                : null;
            if (prefers != null)
            {
                // The firm adopts the head's preference only when it has none. Negative hold days
                // are clamped to zero: -3 gives a hold ending now.
                if (firm.PreferredCompanyId == null)
                {
                    firm.PreferredCompanyId = preferredId;
                    firm.PreferredSinceUtc = now;
                    firm.PreferredHeldUntilUtc = now.AddDays(Math.Max(0, (life?.Takeover ?? DefaultTakeover).PreferredHoldDays));
                }

                // The desk goes to the head's preferred company, and the people's usual operators
                // are left unchanged.
                return prefers;
            }

            // Without a usable head preference, the family's busiest operator is tried.
            var buyer = await BuyerOperatorAsync(save, headId, ct);
            if (buyer is { } b)
            {
                // All of the firm's people, retired ones included, switch to that operator and
                // stop looking.
                foreach (var c in travellers)
                {
                    c.UsualOperatorId = b.Id;
                    c.LookingUntilUtc = null;
                }

                return b.Name;
            }
        }

        // No one in the family takes the desk: the company calls an operator of the firm's region,
        // the same one each time for the same firm.
        var all = await save.Operators.AsNoTracking()
            .Where(op => op.RegionId == firm.RegionId && op.FoldedUtc == null)
            .OrderBy(op => op.Id).Select(op => new { op.Id, op.Name })
            .ToListAsync(ct);
        // With no active operator in the firm's region, no one takes the desk and the people keep
        // their operators.
        if (all.Count == 0) return null;

        // The list is ordered by Id, so the index always refers to the same ordering rather than
        // whatever order the database returns. The chosen operator becomes every person's usual
        // operator.
        var pick = all[Seeded.Int($"firm-courted:{firm.Id:N}", 0, all.Count - 1)];
        foreach (var c in travellers)
        {
            c.UsualOperatorId = pick.Id;
            c.LookingUntilUtc = null;
        }

        return pick.Name;
    }

    /// <summary>
    /// Returns the firm's account for a company in any risk state, or null. Accounts already
    /// tracked on the context are checked first, so ones added but not yet saved, as in
    /// PutAtRiskAsync, are found.
    /// </summary>
    public static Task<FirmAccount> AtRiskAsync(SaveDbContext save, Guid firmId, Guid companyId, CancellationToken ct)
    {
        foreach (var account in save.FirmAccounts.Local)
            if (account.FirmId == firmId && account.CompanyId == companyId)
                return Task.FromResult(account);
        return save.FirmAccounts.IgnoreQueryFilters(["Company"])
            .FirstOrDefaultAsync(a => a.FirmId == firmId && a.CompanyId == companyId, ct);
    }

    /// <summary>
    /// The firm that has been taken over: put the accounts at stake, and those it holds by agreement,
    /// on watch, so it must hold what it carries before they are its again. Accounts already on its
    /// books are left as they are. Returns the books opened.
    /// </summary>
    public static async Task<List<FirmAccount>> PutAtRiskAsync(SaveDbContext save, Firm firm,
        DateTime takenOverUtc, AccountsOptions o, CancellationToken ct)
    {
        var risked = new List<FirmAccount>();
        // Only standings that Firms.AtStake accepts are put on watch.
        var standings = await StandingsAsync(save, firm.Id, o, ct);
        foreach (var s in standings.Where(s => Firms.AtStake(s.Value, o)))
        {
            // Any existing account for the pair, whatever its state, means no new book.
            if (await AtRiskAsync(save, firm.Id, s.CompanyId, ct) != null) continue;

            // The watch runs from the takeover for AtRiskDays. For example, 14 days means it ends
            // 14 days after takenOverUtc, when ExpireAsync can pick it up.
            var account = new FirmAccount
            {
                FirmId = firm.Id,
                CompanyId = s.CompanyId,
                AtRiskFromUtc = takenOverUtc,
                AtRiskUntilUtc = takenOverUtc.AddDays(o.AtRiskDays),
                Risk = AccountRisk.AtRisk,
                CreatedUtc = takenOverUtc,
                UpdatedUtc = takenOverUtc,
            };
            save.FirmAccounts.Add(account);
            risked.Add(account);
        }

        // Open companies the firm holds a travel agreement with go on watch too, where no book is open yet.
        var open = save.Companies.IgnoreQueryFilters(["Company"]).Where(c => c.DeletedUtc == null).Select(c => c.Id);
        // Held agreements naming an open company, with each company taken once.
        var fly = await save.TravelAgreements.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(x => x.FirmId == firm.Id && x.Status == AgreementStatus.Active
                && x.CompanyId != null && open.Contains(x.CompanyId.Value))
            .Select(x => x.CompanyId!.Value).Distinct().ToListAsync(ct);
        foreach (var holder in fly)
        {
            // Skips companies already given a book in the standings pass or holding one from
            // before.
            if (risked.Any(r => r.CompanyId == holder) || await AtRiskAsync(save, firm.Id, holder, ct) != null) continue;

            var account = new FirmAccount
            {
                FirmId = firm.Id,
                CompanyId = holder,
                AtRiskFromUtc = takenOverUtc,
                AtRiskUntilUtc = takenOverUtc.AddDays(o.AtRiskDays),
                Risk = AccountRisk.AtRisk,
                CreatedUtc = takenOverUtc,
                UpdatedUtc = takenOverUtc,
            };
            save.FirmAccounts.Add(account);
            risked.Add(account);
        }

        // Only the newly created accounts are returned. They are added to the context but not
        // saved.
        return risked;
    }
}
