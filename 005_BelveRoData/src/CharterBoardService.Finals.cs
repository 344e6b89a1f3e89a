/*
 * Once a day, finds upcoming finals at usable airports and loyal, active clients who follow one of
 * the two teams, and turns each such client's trip to the venue into a premium charter offered
 * first to the company holding that client's strongest relation. Candidate finals, open companies,
 * relations, clients and trips already out are loaded once, then walked final by final, most loyal
 * client first. Each final is capped at a per-final count. A client is booked at most once,
 * tracked in both the caller's postedFor set and a local set. The generator's demand and market
 * percents are swapped per client and restored after each job is built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;

namespace BelveRo.Data;

/// <summary>
/// Charter Board: offers charter posts to the player's own companies.
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task CallFinalTeamFansAsync(SaveDbContext save, CharterGenerator generator, WorldGeo geo, IReadOnlyList<Region> regions, DateTime now, IReadOnlyList<Team> teams, HashSet<Guid> postedFor, CancellationToken ct)
    {
        var life = _clientLife;
        // Where they hear of it is this one switch. Off, or the finals calls off, and they do not hear it at all.
        if (life is not { Enabled: true } || life.Calls is not { Enabled: true } || life.FinalCalls is not { Enabled: true } || _events is null || _eventOptions is null)
        {
            return;
        }

        // Once a day. The pending day is what keeps a final with no one free to hear about it from
        // ringing them for it on every single tick.
        var day = DateOnly.FromDateTime(now);

        if (_finalsDay == day)
        {
            return;
        }

        // A new day starts: the pending day and the toast lines are reset, so the toasts hold only
        // this run's calls.
        _finalsPendingDay = null;
        _finalToasts.Clear();

        var trips = _options.Clients.EventTrips;
        // For example, a WindowDays of 2.5 gives Ceiling 3, plus 1, so finals from today through
        // today plus 4 days are listed.
        var finals = (await _events.ListAsync(day, day.AddDays((int)Math.Ceiling(trips.WindowDays) + 1), ct)).Where(e => ClientLife.IsFinal(e.Stage) && e.AirportIcao is not null && geo.Usable.ContainsKey(e.AirportIcao)).ToList();

        if (finals.Count == 0)
        {
            _finalsPendingDay = day;
            return;
        }

        // Disabling the "Company" query filter lets every company's rows be seen; deleted
        // companies are dropped here.
        var openCompanies = (await save.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(c => c.DeletedUtc == null).Select(c => c.Id)
            .ToListAsync(ct)).ToHashSet();

        // Loyalty and dormancy are filtered in the database, while the open-company check runs in
        // memory against the set above.
        var commuter = (await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(r => r.Loyalty >= life.FinalCalls!.MinLoyalty && !r.IsDormant).ToListAsync(ct)).Where(r => openCompanies.Contains(r.CompanyId)).ToList();

        if (commuter.Count == 0)
        {
            _finalsPendingDay = day;
            return;
        }

        var ids = commuter.Select(r => r.ClientId).Distinct().ToList();
        // Clients who follow no team are dropped, so a later lookup in this dictionary also
        // screens out teamless clients.
        var clients = (await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).ToListAsync(ct)).Where(c => c.Profile.Teams.Count > 0).ToDictionary(c => c.Id);
        var regionOf = ClientWorld.CitiesOf(regions);
        var since = now.AddDays(-life.FinalCalls!.SeriesDays);

        // Whoever is already out on a final: a client flies the ticket once.
        var flying = (await save.Trips.AsNoTracking().Where(t => t.FirstCallReason == "Their team is in the final" && t.PostedUtc >= since && t.ClientId != null).Select(t => t.ClientId!.Value).ToListAsync(ct)).ToHashSet();

        // Earlier finals are handled first, so a client who qualifies for two finals is booked on
        // the earlier one.
        foreach (var e in finals.OrderBy(e => e.StartUtc))
        {
            // Both sides must match a known team key, or the final is skipped.
            var ops = new[] { e.HomeTeam, e.AwayTeam }.Select(n => teams.FirstOrDefault(t => t.Key == n)).OfType<Team>().ToList();

            if (ops.Count < 2)
            {
                continue;
            }

            // The kick-off airport, to fly to.
            var venue = geo.Usable[e.AirportIcao];

            // Only the first few who get through ride it.
            var called = await save.Trips.CountAsync(t => t.FirstCallReason == "Their team is in the final" && t.EventId == e.Id, ct);

            // Each client keeps only their highest-loyalty relation, and clients run from most to
            // least loyal. For example, relations of 70 with company A and 85 with company B mean
            // company B gets the offer.
            foreach (var link in commuter.Where(r => clients.ContainsKey(r.ClientId)).GroupBy(r => r.ClientId).Select(g => g.MaxBy(r => r.Loyalty)!).OrderByDescending(r => r.Loyalty))
            {
                // The count comes from existing trips for this final plus those added in this
                // loop, so the cap covers earlier runs too.
                if (called >= life.FinalCalls.MaxPerFinal)
                {
                    break;
                }

                var c = clients[link.ClientId];
                // If the client follows both teams, the home team wins because it is listed first.
                var ops2 = ops.FirstOrDefault(o => c.Profile.Teams.Contains(o.Key));

                if (ops2 == null)
                {
                    continue;
                }

                // Who actually follows this team, and how hard, is the client's own interest
                // when the interest layer is on, and else the old rule: a fan is the client
                // whose home team this is, a devoted one the executive of that very club.
                var l3 = _clientLives;
                // The strength is 0, 1 or 2. Without the interest layer it is never 0: it is 2
                // only for a sports executive whose first listed team is this one, and 1 for
                // everyone else.
                var s = l3 != null && l3.InterestsOn ? InterestStrength.Of(c, ops2.Key, l3.Interests) : c.ArchetypeId == "sports-executive" && c.Profile.Teams.FirstOrDefault() == ops2.Key ? 2 : 1;

                if (s == 0 || !ClientLife.CallsForFinal(link, e.Id, s == 2 ? "devoted" : "fan", life))
                {
                    continue;
                }

                // A client already out on one - or already holding one on the board - does not book
                // a second.
                if (c.Intent is ClientIntent.Requested or ClientIntent.Away || postedFor.Contains(c.Id) || flying.Contains(c.Id)
                    || await save.Trips.AnyAsync(t => t.ClientId == c.Id && t.EventId == e.Id, ct))
                {
                    continue;
                }

                // Falls back to the home airport when the current one is not usable.
                var home = geo.Usable.ContainsKey(c.CurrentIcao) ? c.CurrentIcao : c.HomeIcao;

                // Skips a client with no usable airport, or one already at the venue airport.
                if (!geo.Usable.TryGetValue(home, out var homeNow) || home == venue.Icao)
                {
                    continue;
                }

                // Reuses an open agenda entry for this event if one exists, that is, one with
                // status 0.
                var found = await save.ClientAgendaEntries.FirstOrDefaultAsync(x => x.ClientId == c.Id && x.EventId == e.Id && x.Status == 0, ct);
                // A fresh entry is built in memory only and is never added to the context.
                var agenda = found
                    ?? new ClientAgendaEntry { ClientId = c.Id, Kind = AgendaKind.Game, Key = $"event:{e.Id}", Title = e.Name, OriginIcao = home, PlaceIcao = venue.Icao, StartUtc = EventTrips.ArriveBy(e, trips), Importance = 4, Party = Math.Max(1, c.Profile.PartyMin), TripType = TripType.Sports, EventId = e.Id };
                // Uses the region of the departure airport, or the client's own region if that
                // airport has none.
                var regionId = regionOf.GetValueOrDefault(home) ?? c.RegionId;
                var dSave = generator.DemandPercent;
                var rSave = generator.MarketPercent;
                // Reads tracked MarketRegions first so that unsaved changes count, then the
                // database. A missing row means 100.
                generator.DemandPercent = _options.Market.Demand.Enabled
                    ? (double?)((save.MarketRegions.Local.FirstOrDefault(r => r.RegionId == regionId) ?? await save.MarketRegions.AsNoTracking().FirstOrDefaultAsync(r => r.RegionId == regionId, ct))?.DemandPercent ?? 100d)
                    : null;
                generator.MarketPercent = _options.Rhythm.IndexOn
                    ? (double?)(double)BelveRo.Core.Market.WorldRhythm.RatePercent(BelveRo.Core.Market.WorldRhythm.Index(regionId, now, _options.Rhythm), _options.Rhythm)
                    : null;
                var job = generator.MakeAgendaJob(c, agenda, Origin(homeNow), venue, e, trips, _eventOptions, now);
                // Restores the shared generator's settings before the next client.
                generator.DemandPercent = dSave; generator.MarketPercent = rSave;

                if (job == null)
                {
                    continue;
                }

                // The agenda line goes holding while the charter is offered.
                if (found == null)
                {
                    // The freshly built entry is never saved, so the job carries no link to it.
                    job.AgendaEntryId = null;
                }
                else
                {
                    found.Status = AgendaStatus.Posted;
                    found.TripId = job.Id;
                    found.UpdatedUtc = now;
                }

                // Applies the final-call payout percent to the job through Premium.
                Premium(job, life.FinalCalls.PayoutPercent);
                job.RegionId = regionId;

                job.DirectToPlayer = true;
                job.OfferedToCompanyId = link.CompanyId;
                // This exact text is what the earlier trip queries match on to count and find
                // final trips.
                job.FirstCallReason = "Their team is in the final";
                var ferryUntil = now.AddHours(life.FinalCalls.FirstHours);
                // The first-call window is the earlier of now plus FirstHours and the job's
                // expiry. For example, 6 hours against an expiry 4 hours away gives the 4-hour
                // expiry.
                job.FirstCallUntilUtc = job.ExpiresUtc is { } x1 && ferryUntil < x1 ? ferryUntil : job.ExpiresUtc;
                save.Trips.Add(job);
                _marketEvents?.Add(save, job.RegionId, 1, 0, 0, now);

                // Marks the client so that no later final in this run, nor the caller, books them
                // again.
                postedFor.Add(c.Id); flying.Add(c.Id);
                var toast = ClientLife.FinalLine(c.Name, ops2.Name, venue.Icao, job.FirstCallUntilUtc!.Value);
                _finalToasts.Add((link.CompanyId, toast));

                if (_newswire != null)
                {
                    // The key joins the kind, the event and the client, so each final gets one
                    // post per client.
                    await _newswire.PostAsync(save, NewsPost.Company(link.CompanyId, FinalCallKind, toast, $"{FinalCallKind}:{e.Id}:{c.Id:N}") with { Weight = 50 }, ct);
                }

                called++;
                _logger.LogInformation("{Client}'s team is in the final ({Event}): company {Company} called first", c.Name, e.Name, link.CompanyId);
            }
        }

        // Marks today as processed.
        _finalsPendingDay = day;
    }
}
