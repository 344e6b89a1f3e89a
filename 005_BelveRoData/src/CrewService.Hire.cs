/*
 * Hires an available pilot for the one company and sends crew on paid airline tickets. Hiring
 * first checks the contract and role, then takes the game lock. It rereads the pilot and cash,
 * reprices pay when a role is chosen and may quote a relocation. It then claims the pilot, applies
 * the move and first month's pay, and saves. Sending by airline records a charge, a travel duty
 * period and a ticket, then moves the pilot and saves.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <summary>Pilot employment.</summary>
public sealed partial class CrewService : ICrewService
{
    public async Task<IReadOnlyList<string>> HireAsync(Guid id, CrewContract contract,
        CancellationToken ct = default, CrewRole? role = null, bool relocate = false)
    {
        // Only monthly and per-flight contracts pass, so every other value is refused before any
        // database work.
        if (contract is not (CrewContract.Monthly or CrewContract.PerFlight))
            return ["Hire a pilot monthly or per flight. A quick hire is offered with the aircraft it flies (Crew page, Quick hire)."];
        // IsDefined catches integers cast to the enum; a null role is derived further down.
        if (role is { } r && !Enum.IsDefined(r))
            return ["Hire a pilot as a captain or a first officer."];

        // Read-modify-write across awaits; serialized with other money mutations.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);

        // The pilot counts as gone if it is no longer a Candidate or if its availability cut-off is
        // at or before Now.
        var crew = await db.Crew.SingleOrDefaultAsync(x => x.Id == id, ct);
        if (crew is null || crew.Status != CrewStatus.Candidate
                         || crew.AvailableUntilUtc is { } cut && cut <= Now)
            return ["That pilot is no longer available."];
        var me = await db.Companies.SingleAsync(ct);
        var usd = await LedgerQueries.CashAsync(db, ct);
        // Only monthly hires need cash now; a per-flight hire pays nothing up front.
        if (contract == CrewContract.Monthly && usd < crew.MonthlySalary)
            return [$"The first month's salary is {Usd.Text(crew.MonthlySalary)}; you have {Usd.Text(usd)}."];
        var sets = Now;
        var types = await TypesAsync(db, ct);
        // A chosen role recomputes MonthlySalary and DayRate on the tracked pilot, so the cash
        // check is repeated with the new salary.
        if (role is { } chosen)
        {
            if (contract == CrewContract.QuickHire && chosen == CrewRole.Captain)
                return ["A quick hire flies as a first officer only."];
            (crew.MonthlySalary, crew.DayRate) = PayFor(CrewRules.Ratings(crew.Ratings),
                crew.TotalHours, crew.Service, crew.Discipline, Handling(crew), chosen, types);
            if (contract == CrewContract.Monthly && usd < crew.MonthlySalary)
                return [$"The first month's salary is {Usd.Text(crew.MonthlySalary)}; you have {Usd.Text(usd)}."];
        }
        // With no role given, the role comes from the most demanding type the pilot is rated for
        // among the game's types.
        crew.Role = role ?? CrewRules.RoleBefore(MostDemanding(CrewRules.Ratings(crew.Ratings), types));
        if (crew.Handling == default) crew.Handling = Handling(crew);
        Relocation? move = null;
        if (relocate)
        {
            (move, var why) = await RelocationAsync(db, me, crew, ct);
            // SameRegion is not an error: move stays null and the hire goes ahead with no fee.
            if (move is null && why != SameRegion)
                return [why!];
            var first = contract == CrewContract.Monthly ? crew.MonthlySalary : 0m;
            // For example, a 4,000 salary and a 1,500 fee need 5,500 cash; a per-flight hire needs
            // only the 1,500.
            if (move is not null && usd < first + move.FeeUsd)
                return [$"The move costs {Usd.Text(move.FeeUsd)}"
                      + (first > 0 ? $" besides the first month's {Usd.Text(first)}" : "")
                      + $"; you have {Usd.Text(usd)}."];
        }
        // The claim comes before the move, the pay and the save below, so losing it returns with
        // none of them done.
        if (!await ClaimAsync(db, crew.Id, me.Id, ct)) return [TakenByAnother];
        if (move is not null) Relocate(db, me, crew, move, sets);
        crew.CompanyId = me.Id;
        crew.Status = CrewStatus.Hired;
        crew.Contract = contract;
        crew.HiredUtc = sets;
        crew.AvailableUntilUtc = null;
        if (contract == CrewContract.Monthly)
        {
            Pay(db, me, crew, sets, $"Salary: {crew.Name}, first month");
            // AddMonths clamps to the month's end, so a hire on 31 January is next paid on the
            // last day of February.
            crew.NextPayUtc = sets.AddMonths(1);
        }
        await SaveClaimedAsync(db, crew.Id, me.Id, ct);
        _log.LogInformation("Hired {Name} ({Contract}), {Ratings}", crew.Name, contract, crew.Ratings);
        return [];
    }

    private async Task SendByAirlineAsync(SaveDbContext db, CrewMember crew, CrewTravelQuote quote,
        bool home, CancellationToken ct)
    {
        var me = await db.Companies.SingleAsync(ct);
        // The ticket is booked as a negative amount dated at departure.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = me.Id,
            OccurredUtc = quote.SetsOffUtc,
            Category = LedgerCategory.CrewTravel,
            Amount = -quote.Usd,
            Description = string.Create(Inv,
                $"Airline ticket{(home ? " home" : "")} for {crew.Name}: {quote.FromIcao}→{quote.ToIcao} ({quote.Nm:N0} nm)"),
        });
        db.CrewDuties.Add(new CrewDutyPeriod
        {
            CompanyId = me.Id,
            CrewMemberId = crew.Id,
            StartUtc = quote.SetsOffUtc,
            EndUtc = quote.ArrivesUtc,
            Kind = CrewDutyKind.Travel,
        });
        db.TravelTickets.Add(TravelTickets.New(me.Id, crew.Id, crew.Name, TicketKind.Airline,
            quote.FromIcao, quote.ToIcao, quote.SetsOffUtc, quote.ArrivesUtc, quote.Usd, "", null));
        // Location switches to the destination at once, and ArrivesUtc marks when the pilot is
        // really there.
        crew.LocationIcao = quote.ToIcao;
        crew.ArrivesUtc = quote.ArrivesUtc;
        // An away streak that has already begun keeps its start, and a trip home never starts one.
        if (quote.ToIcao != crew.HomeIcao)
            crew.NightsAwayFromUtc ??= quote.SetsOffUtc;
        await db.SaveChangesAsync(ct);
        _log.LogInformation("{Name} sent by airline {From}->{To}, landing {Lands:u}",
            crew.Name, quote.FromIcao, quote.ToIcao, quote.ArrivesUtc);
    }

    /// <summary>
    /// Takes a candidate for a company in the database at once, so two companies can't hire the
    /// same pilot; false when another company took them first.
    /// </summary>
    private static async Task<bool> ClaimAsync(SaveDbContext db, Guid crewId, Guid companyId, CancellationToken ct) =>
        await db.Crew.Where(c => c.Id == crewId && c.CompanyId == null && c.Status == CrewStatus.Candidate)
            .ExecuteUpdateAsync(s => s.SetProperty(c => c.CompanyId, companyId), ct) == 1;

    /// <summary>
    /// Saves a claimed hire; when the save fails the claim is given back, so the pilot stays a
    /// candidate for hire.
    /// </summary>
    private static async Task SaveClaimedAsync(SaveDbContext db, Guid crewId, Guid companyId, CancellationToken ct)
    {
        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch
        {
            await db.Crew.Where(c => c.Id == crewId && c.CompanyId == companyId && c.Status == CrewStatus.Candidate)
                .ExecuteUpdateAsync(s => s.SetProperty(c => c.CompanyId, (Guid?)null), CancellationToken.None);
            throw;
        }
    }
}
