/*
 * Draws and applies monthly life events for clients not yet run this month. A first loop attaches
 * each client to the context and only collects three lists: drawn changes, due months for
 * projects, and due months for refusals. Later passes apply them in a fixed order: history rows
 * and their side effects per change, then firm refusals, then project starts, then news posts.
 * Everything goes through the one SaveDbContext, and this method never calls SaveChanges itself.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>The life run of the roll: due life events are drawn for each
    /// client not yet run this month and written to their history. Moves and
    /// retirements lapse what the client had open and cancel the trips they
    /// affect; refused time off is reported to the firms; due projects are
    /// started; and every change is posted as news to the companies that
    /// hold the client's card.</summary>
    private async Task DrawLivesAsync(
        SaveDbContext save,
        IReadOnlyCollection<BelveRo.Core.Domain.Client> clients,
        WorldGeo geo,
        IReadOnlySet<Guid> inTheWorks,
        ClientWorld world,
        IReadOnlyList<Region> regions,
        IReadOnlyDictionary<AircraftClass, ClassProfile>? profiles,
        CharterGenerator? generator,
        DateTime now,
        CancellationToken ct)
    {
        // The field is read once into a local, so if it is reassigned during an await below, the
        // rest of this run still uses the same options object.
        ClientLivesOptions? opts = _clientLives;
                    if (opts is { LifeEventsOn: true } && clients.Count > 0)
                    {
                        // The month, and only the month: a client runs once per month.
                        var month = ClientLifeEvents.MonthStart(now);
                        // A client whose LifeMonthUtc falls in an earlier month passes, and one
                        // already stamped with the current month is skipped. DistinctBy keeps the
                        // first of any duplicate Ids, so a client listed twice is drawn once.
                        List<Client> lives = [.. clients.Where(c => ClientLifeEvents.MonthStart(c.LifeDrawnUtc ?? DateTime.MinValue) < month)
                            .DistinctBy(c => c.Id)];
                        if (lives.Count > 0)
                        {
                            // The origins dictionary is captured by the origin picker below, so
                            // every client drawn in this run shares the same instance.
                            var regionOf = ClientWorld.CitiesOf(regions);
                            Dictionary<string, Region> byId = regions.ToDictionary(r => r.Id);
                            Dictionary<string, List<OriginAirport>> origins = [];
                            // Bundles the world, an origin picker for the client's home region, a
                            // cross-region lookup by region id, and a check for whether the
                            // client's Id is in inTheWorks.
                            LifeEventInputs inputs = new(world,
                                (c, rnd) => HomeInRegion(geo, origins, byId.GetValueOrDefault(c.RegionId), c.HomeIcao, rnd),
                                code => regionOf.GetValueOrDefault(code)!,
                                c => inTheWorks.Contains(c.Id));
                            List<(Client, LifeChange)> lifeChanges = [];
                            List<(Client, IReadOnlyList<DateTime>)> projStarts = [];
                            List<(Client, IReadOnlyList<DateTime>)> refusals = [];
                            foreach (Client c in lives)
                            {
                                // Finds any Client the context already tracks under the same Id.
                                EntityEntry<Client>? tracked = save.ChangeTracker
                                    .Entries<Client>().FirstOrDefault(e => e.Entity.Id == c.Id);
                                // EF Core cannot track two instances with one key, so a client
                                // whose Id is held by a different object is skipped and gets no
                                // draw this run.
                                if (tracked is { Entity: var te } && !ReferenceEquals(te, c))
                                {
                                    continue;
                                }

                                if (tracked is null)
                                {
                                    // Attaching as unchanged lets the context pick up the property
                                    // edits made to this client later in the run.
                                    save.Clients.Attach(c);
                                }

                                // The due months are taken before Draw runs on this client.
                                IReadOnlyList<DateTime> dueMonths = ClientLifeEvents.MonthsDue(c, now,
                                    opts.LifeEvents);
                                // Changes are only gathered here. None is applied until every
                                // client has been drawn.
                                foreach (LifeChange change in ClientLifeEvents.Draw(c, now,
                                             inputs, opts))
                                {
                                    lifeChanges.Add((c, change));
                                }

                                // A client with no due months adds no entry to either list.
                                if (opts.ProjectsOn && dueMonths.Count > 0)
                                {
                                    projStarts.Add((c, dueMonths));
                                }

                                FirmLifeService? firmLife = _firmLifeService;
                                if (firmLife is { On: true } && dueMonths.Count > 0)
                                {
                                    refusals.Add((c, dueMonths));
                                }
                            }

                            foreach ((Client c, LifeChange change) in lifeChanges)
                            {
                                // Data is filled only when the change carries an old home. It
                                // stores that old home and c.HomeIcao as the client's home stands
                                // at this point, for example a from and a to airport code.
                                // Otherwise Data is null.
                                _ = save.ClientHistories.Add(new ClientHistory
                                {
                                    ClientId = c.Id,
                                    Kind = change.Kind,
                                    AtUtc = change.AtUtc,
                                    Line = change.Line,
                                    Data = change.OldHomeIcao is null ? null
                                        : JsonSerializer.Serialize(new { from = change.OldHomeIcao, to = c.HomeIcao }),
                                });
                                // Moves and retirements lapse what the client had open before any
                                // headcount, move or cancel steps run.
                                if (change.Kind is ClientHistoryKind.Move
                                    or ClientHistoryKind.Retirement)
                                {
                                    await LapseForLifeAsync(save, c, change.Kind, now, ct);
                                }

                                // A retiree leaves their firm's headcount.
                                if (change.Kind == ClientHistoryKind.Retirement && c.FirmId is { } fid)
                                {
                                    // Each retirement takes one off the firm's headcount. A client
                                    // with no FirmId changes no headcount.
                                    await FirmPeople.AddAsync(save, fid, -1, ct);
                                }

                                // The move step runs only when the change names the old home to
                                // move from.
                                if (change.Kind == ClientHistoryKind.Move && change.OldHomeIcao is { } from)
                                {
                                    await MovedAsync(save, c, from, now, ct);
                                }

                                if (change.Kind == ClientHistoryKind.AgreementSigned)
                                {
                                    await PlaceStateAgendasAsync(c, now, save, ct);
                                }

                                // The pattern binds as Kind is (Moved or Retired), so cancels run
                                // only for those two kinds, and only while cancelling is enabled.
                                if (_clientCancels is { Enabled: true } && change.Kind is ClientHistoryKind.Move
                                        or ClientHistoryKind.Retirement)
                                {
                                    // A retiree's work trips go; a mover's trips from the old home go.
                                    Guid clientId = c.Id;
                                    // For a move this stays null. For a retirement it is an
                                    // uncomposed query of the client's Work agenda entry ids,
                                    // which becomes a subquery inside the trip filter.
                                    IQueryable<Guid?>? business = change.Kind != ClientHistoryKind.Retirement ? null
                                        : save.ClientAgendaEntries
                                            .Where(e => e.ClientId == clientId && e.Kind == AgendaKind.Business)
                                            .Select(e => (Guid?)e.Id);
                                    string? oldHome = change.OldHomeIcao;
                                    // The Company query filter is ignored, so trips under every
                                    // company are matched. Only trips tied to an agenda entry are
                                    // considered: a mover's trips whose origin is the old home, or
                                    // a retiree's trips whose entry is one of the Work entries.
                                    // All are queued with the reason "dropped-date".
                                    await TripService.QueueClientCancelsAsync(save,
                                        save.Trips.IgnoreQueryFilters(["Company"]).Where(t => t.ClientId == clientId && t.AgendaEntryId != null
                                                                                                      && (business == null
                                                                                                          ? t.OriginIcao == oldHome
                                                                                                          : business.Contains(t.AgendaEntryId))),
                                        "dropped-date", now, ct);
                                }

                                _logger.LogInformation("Client {Client}: {Line}", c.Name, change.Line);
                            }

                            if (refusals.Count > 0)
                            {
                                // Every firm and line pair returned is handed to TellAfterSave.
                                List<(Guid, string)> asked = await _firmLifeService.PeopleMonthsAsync(save, refusals, now, ct);
                                foreach ((Guid firm, string line) in asked)
                                {
                                    TellAfterSave(firm, line, now);
                                }
                            }

                            // Without a generator or profiles, the due project months gathered
                            // above go unused this run.
                            if (projStarts.Count > 0 && generator is not null && profiles is not null)
                            {
                                await StartProjectsAsync(save, projStarts, world, geo, regions,
                                    generator, profiles, now, ct);
                            }

                            // News: once per life event, weight 30, to every company holding the client's card.
                            if (lifeChanges.Count > 0 && _newswire is not null)
                            {
                                // Distinct ids let one query fetch relations for all changed
                                // clients.
                                List<Guid> ids = lifeChanges.Select(x => x.Item1.Id).Distinct().ToList();
                                // Reads across all companies without tracking. Only relations
                                // whose card has been collected and that are not dormant count.
                                var relations = await save.ClientRelations.IgnoreQueryFilters(["Company"]).AsNoTracking()
                                    .Where(r => ids.Contains(r.ClientId) && r.CardCollectedUtc != null && !r.IsDormant)
                                    .Select(r => new { r.ClientId, r.CompanyId }).ToListAsync(ct);
                                // Looking up a client with no such relations yields an empty
                                // sequence, so no post is made for that client.
                                var byClient = relations.ToLookup(r => r.ClientId, r => r.CompanyId);
                                foreach ((Client c, LifeChange change) in lifeChanges)
                                {
                                    foreach (Guid co in byClient[c.Id])
                                    {
                                        // The key joins the kind name, the client id as 32 hex
                                        // digits without hyphens, the change kind and the day of
                                        // the change. Two changes of one kind on the same day for
                                        // the same client therefore share a key. The with
                                        // expression sets the post time to the run time, not to
                                        // the change's own time.
                                        await _newswire.PostAsync(save, Core.News.NewsPost.Company(co,
                                            ClientLifeKind, change.Line,
                                            $"{ClientLifeKind}:{c.Id:N}:{change.Kind}:{change.AtUtc:yyyyMMdd}")
                                            with { AtUtc = now, Weight = 30 }, ct);
                                    }
                                }
                            }
                        }
                    }
    }
}
