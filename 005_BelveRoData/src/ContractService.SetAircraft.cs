/*
 * Names one aircraft for an active contract of the only company in the database. All work runs
 * inside the scope from _game.EnterAsync and uses one fresh DbContext. The contract is checked
 * first, then blockers and the class floor are gathered. The contract and its booked trips change,
 * in one save, only when no problems were found. Problems come back as messages, and an empty list
 * means success or nothing to do.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    // Naming a contract: the aircraft placed on the trips under it. Two gates apply, before
    // anything is touched: the airframe must be fit (ContractRules.CanReplace), and it mustn't
    // be someone else's contract's (AircraftBlockers). One named aircraft per contract, as ever.
    public async Task<IReadOnlyList<string>> SetAircraftAsync(Guid contractId, Guid aircraftId, CancellationToken ct = default)
    {
        // The scope is disposed only when the method returns, so every read and the save happen
        // inside it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        var contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
        // A missing contract, an inactive one and another company's all get the same message.
        if (contract is null || contract.Status != ContractStatus.Active || contract.CompanyId != company.Id)
            return new[] { "This contract isn't one you're flying." };
        // Naming the aircraft that is already named succeeds without checks or writes.
        if (contract.AircraftId == aircraftId)
            return Array.Empty<string>();

        var occurrences = await db.ContractOccurrences
            .Where(o => o.ContractId == contract.Id)
            .OrderBy(o => o.Sequence)
            .ToListAsync(ct);
        var aircraft = await db.Aircraft.Include(a => a.Type).SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
        var problems = await AircraftBlockers(db, contract, occurrences, aircraft, ct);

        // The aircraft the contract names now — the floor the new one has to clear.
        Aircraft? was = contract.AircraftId is { } named
            ? await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == named, ct)
            : null;
        // With no aircraft named, or no type loaded for it, the floor falls back to the contract's
        // MinClass.
        var floor = was?.Type?.Class ?? contract.MinClass;
        if (aircraft?.Type is { } atype && !ContractRules.CanReplace(floor, atype.Class))
            problems.Add($"It flies {ClassProfiles.WithArticle(floor)} or larger: "
                         + $"{was?.Registration ?? "the client"} {(was is not null ? "is one" : "asked for one")}.");
        // Returning here leaves the contract and trips untouched.
        if (problems.Count > 0) return problems;

        contract.AircraftId = aircraft!.Id;
        var booked = occurrences.Where(o => o.TripId != null && o.Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked)
                                .Select(o => o.TripId!.Value).ToList();
        // Only trips still Booked whose id matches a Scheduled or Assigned occurrence are moved.
        var trips = await db.Trips.Where(t => booked.Contains(t.Id) && t.Status == TripStatus.Booked).ToListAsync(ct);
        foreach (var trip in trips)
        {
            // Trips already on this aircraft get no crew move.
            if (trip.BookedAircraftId != aircraft.Id) CrewQueues.Moved(trip);
            trip.BookedAircraftId = aircraft.Id;
        }

        // A single save writes the contract and its trips together, and the log line follows only
        // if it succeeds.
        await db.SaveChangesAsync(ct);
        log.LogInformation("Contract {Key}: {Reg} named for its flights", contract.ContractKey, aircraft.Registration);
        return Array.Empty<string>();
    }
}
