/*
 * Handles one firm's talks-to-buy event inside a region run. It finds the buyer among the run's
 * firms and writes the deal onto the target first. Every later step reads the stored signing date
 * from the target: the news line, the end of the deal season and the agenda entries. It then adds
 * a history line for each of the target's people and tells the news to the target's knowers. Deal
 * seasons for both sides are added only when client states are enabled, and agenda entries only
 * when there are visits.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// A firm's own life — what companies do to each other. A named <see cref="FirmEvent"/> says
/// <i>this company</i> did a thing, to or with another.
/// </summary>
public sealed partial class FirmLifeService
{
    /// <summary>
    /// Opens talks for <paramref name="target"/> to be bought by the event's other firm. The deal is
    /// stamped on the target's books, each of its people gets a history line, the news is told, both
    /// sides get a deal season when client states are on, and the planned visits get agenda entries.
    /// </summary>
    /// <param name="e">The day's event for the company.</param>
    /// <param name="target">The company it moves, as its own row.</param>
    private async Task FirmEvents(RegionRun run, FirmEvent e, Firm target, CancellationToken ct)
    {
        // Nothing happens, and nothing is logged, unless the event names another firm, that firm
        // is among this run's firms, and a signing date is given.
        if (e.Other is { } buyerId && run.Firms.FirstOrDefault(x => x.Id == buyerId) is { } buyer
            && e.SignsUtc is { } signsUtc)
        {
            var company = target;
            company.DealBuyerFirmId = buyer.Id;
            company.DealOpenedUtc = run.Now;
            // A signing date already in the past becomes one day after the run's now, so the deal
            // never signs before it opens.
            company.DealSignsUtc = signsUtc < run.Now ? run.Now.AddDays(1) : signsUtc;

            var line = FirmLife.TalksLine(buyer.Name, target.Name, company.DealSignsUtc.Value, run.Now);
            // People are looked up by the target's id, and each history entry carries both the
            // target and buyer ids as its payload.
            foreach (var known in await PeopleAsync(run.Save, target.Id, ct))
            {
                History(run.Save, known, ClientHistoryKind.FirmTalks, run.Now,
                    $"{target.Name} is in talks to be bought by {buyer.Name}",
                    new { firm = target.Id, buyer = buyer.Id });
            }

            // The same line goes to every company KnowersAsync returns, and the news bag skips a
            // repeat of the same company, line and kind.
            run.News.Tell(await KnowersAsync(run.Save, target.Id, ct), line, TalksKind);

            if (_charters?.Clients.Styles.States is { Enabled: true } states)
            {
                // The season ends at midnight after the signing day, so a signing at 15:00 keeps
                // both sides in season through the rest of that day.
                var until = company.DealSignsUtc.Value.Date.AddDays(1);
                await ClientStateWrites.BeginAsync(run.Save, await PeopleAsync(run.Save, target.Id, ct),
                    "Deal", $"Deal season: talks with {buyer.Name}", run.Now, states, ct,
                    run.Now, until, null, $"talks:{target.Id:N}");
                // The buyer's people get the same window and the same talks key built from the
                // target's id, which ties both states to one deal.
                await ClientStateWrites.BeginAsync(run.Save, await PeopleAsync(run.Save, buyer.Id, ct),
                    "Deal", "Deal season: an acquisition", run.Now, states, ct,
                    run.Now, until, null, $"talks:{target.Id:N}");
            }

            if (_accounts is not null && e.Visits is { Count: > 0 } visits)
            {
                var seller = await DealPeopleAsync(run.Save, buyer.Id, ct);
                var body = await DealPeopleAsync(run.Save, target.Id, ct);
                var signsAt = company.DealSignsUtc.Value;
                // Each visit day becomes the start of the day after it, with the time of day
                // dropped.
                var suspicions = visits.Select(day => day.Date.Date.AddDays(1)).ToList();
                // Each entry carries its person's region, and importance falls back to 3
                // when content is null.
                run.Save.ClientAgendaEntries.AddRange(FirmLife.DealEntries(
                    buyer.Id, buyer.HqIcao, seller, target.Id, target.Name, target.HqIcao, body, suspicions,
                    signsAt, _accounts,
                    _lives?.LifeEvents.MustGoImportance ?? 3));
            }

            _logger.LogInformation("Firm {Target} in talks with {Buyer}, signing {Signs:yyyy-MM-dd}", target.Name, buyer.Name, target.DealSignsUtc);
        }
    }
}
