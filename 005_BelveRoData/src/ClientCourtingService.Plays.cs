/*
 * Each day, rolls every company for at most one rival play: a discount offer aimed at one of its
 * accounts, or else at one of its recent loyal clients. Chances start from the play settings and
 * are scaled by retaliation for accepted client undercuts, by the operator-relations standing and
 * by an at-risk account flag. Rolls are keyed on company, client and day. A company with a recent
 * offer is skipped. Each offer is added to the context and kept only if its rivalry news post goes
 * out, and the count of posted plays is returned.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.News;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed partial class ClientCourtingService : IRivalOfferService
{
    /// <summary>
    /// Rolls each company for a rival play on its clients - an account play first, else one on a loyal client.
    /// Returns how many rival plays went out.
    /// </summary>
    public async Task<int> CourtAsync(SaveDbContext db, List<(Guid Id, string Name)> companies, DateTime now, CancellationToken ct)
    {
        var p = Options.Play;

        // no book, no clients to court
        var books = _operatorBooks;
        if (books is not { Enabled: true })
        {
            return 0;
        }

        // With no rival operators there is no one to make a play, so nothing is rolled.
        var rivals = await LoadRivalsAsync(db, ct);
        if (rivals.Count == 0) return 0;

        var count = 0;
        // Loaded lazily, at most once per call and shared by every company, and only when an
        // account or client play actually reaches that point.
        Dictionary<Guid, HashSet<Guid>>? nonSoliciting = null;

        // the clients already spoken for - a jet-card holder isn't open to be courted
        var cardHolders = await JetCardService.HolderIdsAsync(db, ct);

        // the operators retaliating against each company's recent undercuts
        Dictionary<Guid, HashSet<Guid>> retaliating;
        // Maps each company to the operators whose accepted client undercuts against it resolved
        // within the retaliation window; with undercuts off the map stays empty.
        if (_undercut is null)
        {
            retaliating = new Dictionary<Guid, HashSet<Guid>>();
        }
        else
        {
            // The Company filter is ignored so one query covers every company in the batch.
            var plays = await db.UndercutPlays.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(u => u.Status == UndercutStatus.Won && u.Kind == UndercutKind.Regular && u.ResolvedUtc >= now.AddDays(-_undercut.Retaliation.Days))
                .Select(u => new { u.CompanyId, u.OperatorId })
                .ToListAsync(ct);
            retaliating = plays.GroupBy(x => x.CompanyId).ToDictionary(g => g.Key, g => g.Select(x => x.OperatorId).ToHashSet());
        }

        foreach (var company in companies)
        {
            var companyId = company.Id;
            var (accounts, atRisk) = await CourtableAccountsAsync(db, companyId, now, ct);
            accounts.RemoveAll(cardHolders.Contains);
            var (partners, rivalTies) = await TiesAsync(db, companyId, now, ct);

            // Any retaliating operator lifts the whole company's chance, not only that operator's.
            var factor = retaliating.ContainsKey(companyId) ? _undercut!.Retaliation.ChanceFactor : 1;
            var names = rivals.Where(op => !partners.Contains(op.Id)).Select(op => op.Name).Distinct().ToList();
            // Only rivals that are not partners count; with none left the client check is skipped
            // and the company counts as not courted.
            var courted = names.Count > 0 && await CourtableClientInAsync(db, companyId, names, now, ct);

            // the operator's standing with this company shapes the play
            var standing = _standings is { Enabled: true } ? OperatorRelations.CourtingFactor(courted ? RelationStanding.Rival : RelationStanding.Neutral, factor, _standings.Options) : factor;
            // Math.Max keeps the at-risk factor from lowering the chance. Example: ChancePercent
            // 10, standing 1.5, at-risk factor 2 gives 30.
            var chance = p.ChancePercent * standing * (atRisk ? Math.Max(1, _accounts.AtRiskCourtingFactor) : 1);

            // Preferred operators for the play are the retaliators plus the rival ties.
            var first = new HashSet<Guid>(retaliating.GetValueOrDefault(companyId) ?? []);
            first.UnionWith(rivalTies);

            // Example: a roll of 0.42 scales to 42, which is at least 30, so the company gets no
            // play today.
            if ((double)Seeded.Unit($"rival-play:{companyId:N}:{now:yyyyMMdd}") * 100 >= chance)
            {
                continue;
            }

            var since = now.AddDays(-Math.Max(0, p.CooldownDays));
            // The Local set catches offers added earlier in this call that are not saved yet; the
            // database query below would miss them.
            if (db.RivalOffers.Local.Any(offer => offer.CompanyId == companyId && offer.CreatedUtc >= since))
            {
                continue;
            }

            if (await db.RivalOffers.IgnoreQueryFilters(["Company"]).AnyAsync(x => x.CompanyId == companyId && x.CreatedUtc >= since, ct))
            {
                continue;
            }

            // A null result ends the company for today, true counts a posted account play, and
            // false falls through to a client play.
            if (accounts.Count > 0 && (double)Seeded.Unit($"rival-play-account:{companyId:N}:{now:yyyyMMdd}") * 100 < _accounts.AccountPlayPercent)
            {
                nonSoliciting ??= await NonSolicitingAsync(db, now, ct);
                var played = await AccountPlayAsync(db, companyId, accounts, rivals, books, first, nonSoliciting, partners, now, ct);
                if (played is null)
                {
                    continue;
                }

                if (played.Value)
                {
                    count++;
                    continue;
                }
            }

            // Math.Max keeps the recency window at least one day.
            var recent = now.AddDays(-Math.Max(1, p.RecentDays));
            // Takes the ten most loyal active clients. ClientId breaks loyalty ties so the list
            // order is stable.
            var loyal = await db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(r => r.CompanyId == companyId && r.Loyalty >= p.MinLoyalty && !r.IsDormant && r.TripsFlown > 0 && (r.LastTripUtc ?? r.UpdatedUtc) >= recent)
                .OrderByDescending(r => r.Loyalty)
                .ThenBy(r => r.ClientId)
                .Take(10)
                .Select(r => r.ClientId)
                .ToListAsync(ct);
            var clientSince = now.AddDays(-Math.Max(0, p.ClientCooldownDays));

            IReadOnlyList<Guid> order = loyal;
            if (_styles is { Enabled: true })
            {
                var clients = await db.Clients.AsNoTracking().Where(c => loyal.Contains(c.Id)).ToListAsync(ct);
                var weights = clients.ToDictionary(c => c.Id, c => ClientStyles.Effect(c, ClientStyle.Allegiance, StyleEffect.Courted, _styles));
                // A client with no loaded row gets the default weight. The per-client roll is
                // keyed by day, so the order repeats within a day.
                order = ClientCourting.Order([.. loyal.Select(id => (id, weights.GetValueOrDefault(id)))], id => (double)Seeded.Unit($"rival-play-order:{companyId:N}:{id:N}:{now:yyyyMMdd}"));
            }

            foreach (var clientId in order.Where(id => !cardHolders.Contains(id)))
            {
                // The query filters on client only, so a recent offer from any company blocks this
                // client.
                if (await db.RivalOffers.IgnoreQueryFilters(["Company"]).AnyAsync(x => x.ClientId == clientId && x.CreatedUtc >= clientSince, ct))
                {
                    continue;
                }

                var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId, ct);
                if (client is null)
                {
                    continue;
                }

                nonSoliciting ??= await NonSolicitingAsync(db, now, ct);
                var flewThem = nonSoliciting.GetValueOrDefault(clientId) ?? [];
                // Excludes rivals that once flew this client. It also drops those whose
                // personality yields no discount percent.
                var open = rivals.Where(op => !flewThem.Contains(op.Id))
                    .Select(op => (Rival: op, Percent: ClientCourting.PercentFor(Rivals.StyleOf(op.Id, books.Rivals), p)))
                    .Where(x => x.Percent.HasValue)
                    .ToList();
                if (open.Count == 0)
                {
                    continue;
                }

                // Narrows the pick to preferred operators only when at least one of them is open.
                var preferred = open.Where(x => first.Contains(x.Rival.Id)).ToList();
                if (preferred.Count > 0)
                {
                    open = preferred;
                }

                // Draws one of the remaining rivals with a roll keyed on company, client and day.
                var (rival, percent) = open[Seeded.Int($"rival-play-op:{companyId:N}:{clientId:N}:{now:yyyyMMdd}", 0, open.Count - 1)];
                var offer = AddOffer(db, companyId, clientId, client.Name, rival, percent!.Value, now, p);

                var learned = false;
                if (_styles is { Enabled: true })
                {
                    var trips = await db.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
                        .Where(r => r.CompanyId == companyId && r.ClientId == clientId)
                        .Select(r => (int?)r.TripsFlown)
                        .FirstOrDefaultAsync(ct);
                    // The price-sensitive hint applies only when a relation row exists for this
                    // client.
                    learned = trips is int flown && ClientStyles.Learned(client, flown, _styles).Any(style => style.Item1 == ClientStyle.Allegiance && style.Item2 < 0);
                }

                var post = NewsPost.Company(companyId, CourtedKind, ClientCourting.PlayLine(rival.Name, client.Name, percent.Value, p.AnswerHours, rivalTies.Contains(rival.Id), learned), $"{CourtedKind}:{offer.Id:N}")
                    with { Tone = "Warn", Weight = _newswire.Options.Rivalry.Weight };
                if (await _newswire.PostRivalryAsync(db, post, ct))
                {
                    count++;
                    _logger.LogInformation("{Operator} makes a play for {Client}: {Percent}% off", rival.Name, client.Name, percent);
                }
                else
                {
                    // Withdrawing the offer when the post fails means no offer is left without its
                    // news item.
                    db.RivalOffers.Remove(offer);
                }

                // The loop stops after the first client that gets an offer, posted or not, so each
                // company gets at most one client play per day.
                break;
            }
        }

        return count;
    }

    /// <summary>A rival's open discount offer to one client, added to the save; it runs out after the answer hours.</summary>
    private static RivalOffer AddOffer(SaveDbContext db, Guid companyId, Guid clientId, string clientName, Rival rival, double percent, DateTime now, CourtingPlayOptions p)
    {
        var offer = new RivalOffer
        {
            CompanyId = companyId,
            ClientId = clientId,
            ClientName = clientName,
            OperatorId = rival.Id,
            OperatorName = rival.Name,
            Percent = percent,
            ExpiresUtc = now.AddHours(p.AnswerHours),
            Status = RivalOfferStatus.Open,
        };
        db.RivalOffers.Add(offer);
        return offer;
    }

    /// <summary>
    /// For each client, the operators that flew them on a sub-charter within the no-solicitation
    /// days: those make the client no play.
    /// </summary>
    private async Task<Dictionary<Guid, HashSet<Guid>>> NonSolicitingAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        var since = now.AddDays(-(_subcharters?.NoSolicitDays ?? 0));
        return (await db.Subcharters.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(s => s.ClientId != null && s.ConfirmedUtc >= since && s.Status != SubcharterStatus.Recalled)
                .Select(s => new { ClientId = s.ClientId!.Value, s.OperatorId })
                .ToListAsync(ct))
            .GroupBy(x => x.ClientId).ToDictionary(g => g.Key, g => g.Select(x => x.OperatorId).ToHashSet());
    }

    /// <summary>
    /// A rival's play for one of the company's courtable firm accounts: the first account whose
    /// booker some rival may court is offered that rival's discount, as a client play is. True when
    /// the play went out, null when it was made but its news could not be posted (no play today),
    /// false when no account could be played, so a client play is tried.
    /// </summary>
    private async Task<bool?> AccountPlayAsync(SaveDbContext db, Guid companyId, List<Guid> accounts, List<Rival> rivals,
        OperatorOptions books, HashSet<Guid> first, Dictionary<Guid, HashSet<Guid>> nonSoliciting, HashSet<Guid> partners,
        DateTime now, CancellationToken ct)
    {
        var p = Options.Play;
        foreach (var firmId in accounts)
        {
            if (await FirmAccountStore.BookerAsync(db, firmId, companyId, ct) is not { } bookerId
                || await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == bookerId, ct) is not { } client)
                continue;
            var flewThem = nonSoliciting.GetValueOrDefault(bookerId) ?? [];
            var open = rivals.Where(op => !partners.Contains(op.Id) && !flewThem.Contains(op.Id))
                .Select(op => (Rival: op, Percent: ClientCourting.PercentFor(Rivals.StyleOf(op.Id, books.Rivals), p)))
                .Where(x => x.Percent.HasValue)
                .ToList();
            if (open.Count == 0)
                continue;
            if (open.Where(x => first.Contains(x.Rival.Id)).ToList() is { Count: > 0 } preferred)
                open = preferred;
            var (rival, percent) = open[Seeded.Int($"rival-play-account-op:{companyId:N}:{firmId:N}:{now:yyyyMMdd}", 0, open.Count - 1)];
            var offer = AddOffer(db, companyId, bookerId, client.Name, rival, percent!.Value, now, p);
            var post = NewsPost.Company(companyId, CourtedKind, ClientCourting.PlayLine(rival.Name, client.Name, percent.Value, p.AnswerHours, first.Contains(rival.Id)), $"{CourtedKind}:{offer.Id:N}")
                with { Tone = "Warn", Weight = _newswire.Options.Rivalry.Weight };
            if (await _newswire.PostRivalryAsync(db, post, ct))
            {
                _logger.LogInformation("{Operator} makes a play for {Client}'s account: {Percent}% off", rival.Name, client.Name, percent);
                return true;
            }
            db.RivalOffers.Remove(offer);
            return null;
        }
        return false;
    }
}
