/*
 * Turns firms' pending introductions into direct bookings once the introducer has a fresh trip,
 * and clears introductions that have waited too long or lack an introducer or company. It also
 * completes client projects. Both methods only change tracked entities, add history rows and send
 * or queue company notices; neither saves the context in its own body.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    private async Task ReadyReferralsAsync(SaveDbContext save, IEnumerable<Firm> pending, DateTime now, IReadOnlyList<Trip> fresh, List<ReferralLink> links, CancellationToken ct = default)
    {
        // When accounts is null or disabled, nothing changes, so introductions neither advance nor
        // lapse.
        if (_accounts is not { Enabled: true })
            return;

        // Falls back to seven days when life is null.
        double wait = _clientLife?.Referrals.WaitDays ?? 7;

        foreach (var firm in pending)
        {
            // Every firm passed in must have IntroductionDueUtc set, because of the `!`. With a
            // wait of 7, a due date 7.5 days ago lapses, while one exactly 7 days ago still waits.
            if ((now - firm.IntroductionDueUtc!.Value).TotalDays > wait
                || firm.IntroducerClientId is not { } introducerId || firm.IntroductionCompanyId is not { } companyId)
            {
                // Clearing all three fields takes the firm out of the pending state.
                firm.IntroductionDueUtc = null;
                firm.IntroducerClientId = null;
                firm.IntroductionCompanyId = null;
                continue;
            }

            // With no fresh trip for introducerId, or no loaded Client on it, the firm stays
            // pending and is tried again on a later call.
            if (fresh.FirstOrDefault(t => t.ClientId == introducerId) is not {} trip || trip.Client is not {} introducer)
                continue;

            var colleague = await save.Clients.AsNoTracking().Where(c => c.Id == introducerId).Select(c => new { c.Name }).FirstOrDefaultAsync(ct);
            introducer.Company = firm.Name;
            introducer.FirmId = firm.Id;
            FirmPeople.Add(firm, 1);
            introducer.Group = firm.Group;
            introducer.Profile = ColleagueProfile(introducer.Profile, firm);
            // When the untracked lookup finds no row, the notice and history use "a colleague"
            // instead of a name.
            string who = colleague?.Name ?? "a colleague";
            trip.ClientCompany = firm.Name;
            trip.ClientGroup = firm.Group;

            trip.DirectToPlayer = true;
            trip.OfferedToCompanyId = companyId;
            trip.ColleagueOfName = $"{who}, at {firm.Name}";

            // The caller's links list collects one entry per booking offered in this pass.
            links.Add(new ReferralLink(introducer.Id, introducerId, companyId));
            save.ClientHistories.Add(new ClientHistory
            {
                ClientId = introducer.Id, CompanyId = companyId, Kind = ClientHistoryKind.Referred, AtUtc = now,
                Line = Firms.ColleagueLine(introducer.Name, who, firm.Name),
                Data = JsonSerializer.Serialize(new { referrer = introducerId, trip = trip.Id, firm = firm.Id })
            });

            // Cleared only after the offer is built, so each introduction produces at most one
            // offer.
            firm.IntroductionDueUtc = null;
            firm.IntroducerClientId = null;
            firm.IntroductionCompanyId = null;

            TellAfterSave(companyId, $"{Firms.ColleagueLine(introducer.Name, who, firm.Name)}: a direct booking is waiting.", now);
            _logger.LogInformation("{Introducer} introduced {Colleague} of {Firm} to company {Company}: {Route}", who, introducer.Name, firm.Name, companyId, Itinerary.Route(trip, "->"));
        }
    }

    public async Task CompleteProjectAsync(SaveDbContext save, ClientProject p, DateTime now, CancellationToken ct = default)
    {
        // Completion fields are set before the branch, so the firm path gets them too.
        p.Status = ProjectStatus.Completed;
        p.EndedUtc = now;
        p.UpdatedUtc = now;
        if (p.FirmId is { } officeFirm)
            await OfficeOpenedAsync(save, p, officeFirm, now, ct);
        else
        {
            var client = await save.Clients.AsNoTracking().Where(c => c.Id == p.ClientId).Select(c => new { c.Name, c.Company }).FirstOrDefaultAsync(ct);
            // If the client row is missing, only the status and time fields change.
            if (client is not null)
            {
                var line = ClientProjects.CompletedLine(client.Name, p, client.Company);
                save.ClientHistories.Add(new ClientHistory
                {
                    ClientId = p.ClientId, Kind = ClientHistoryKind.ProjectCompleted, AtUtc = now, Line = line, Data = ProjectData(p)
                });
                await ClientStateWrites.BeginAsync(save, [p.ClientId], "Celebrating", $"Celebrating {p.Title}", now, ClientStatesOptions,
                    ct);
                // The notice key is the project id in "N" format (32 hex digits, no hyphens)
                // followed by ":done".
                if (p.ToldCompanyId is { } to)
                    await TellAsync(save, to, $"{line}.", $"{p.Id:N}:done", now, ct);

                _logger.LogInformation("Client {Client}'s project completed: {Title}", client.Name, p.Title);
            }
        }
    }
}
