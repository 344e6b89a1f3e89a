/*
 * Collects every reason, as user-facing messages, why an aircraft cannot go on a contract. It
 * checks the aircraft's own state first, then the core contract rules with its seating, then
 * clashes with the aircraft's other signed contracts loaded from the database; an empty list means
 * nothing blocks it.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>
    /// Whether a contract's aircraft can be set, decided against everything that booked since
    /// the chooser was drawn. <paramref name="jet"/> is null when no aircraft is on the
    /// contract. The criteria and rules are the core's, shared with every surface's pick list.
    /// </summary>
    public async Task<List<string>> AircraftBlockers(
        SaveDbContext db, Contract c, IReadOnlyList<ContractOccurrence> legs, Aircraft? jet,
        CancellationToken ct = default)
    {
        // A missing aircraft or type ends the check with this one message, since every later check
        // needs the type.
        if (jet?.Type is null) return ["Pick one of your aircraft."];

        var blockers = new List<string>();
        if (jet.DeliveryDueUtc is not null)
            blockers.Add($"{jet.Registration} hasn't been delivered yet.");
        if (jet.Tenure == AircraftTenure.Rented)
            blockers.Add($"{jet.Registration} is rented: a contract needs an aircraft of your " +
                         "own or on lease.");
        if (FleetService.RentedOutProblem(jet) is { } rentedOut)
            blockers.Add(rentedOut);

        // The seat layout is worked out from the aircraft and the cabin options, so the core rules judge
        // this tail's actual cabin.
        var tail = new TailCabin(jet.Registration, CabinRules.Seats(jet, cabin), null, false, null, null);
        blockers.AddRange(ContractRules.AircraftBlockers(c, legs, jet.Type, charter, tail));

        // The rest turns on what flies when, so load the legs of the other signed contracts
        // on this aircraft and let the one check decide.
        var others = await db.Contracts.AsNoTracking()
            .Where(x => x.Status == ContractStatus.Active && x.AircraftId == jet.Id
                        && x.Id != c.Id)
            .Select(x => new { x.Id, x.ClientName })
            .ToListAsync(ct);
        if (others.Count > 0)
        {
            // The ids go into a plain list so the Contains filter can run in the database query.
            var otherIds = others.Select(o => o.Id).ToList();
            var otherLegs = await db.ContractOccurrences.AsNoTracking()
                .Where(o => otherIds.Contains(o.ContractId)).ToListAsync(ct);
            // The match holds only when a clash is found, and the First lookup always succeeds
            // because the other legs were loaded by these contract ids.
            if (ContractRules.FirstClash(legs, otherLegs, charter) is var (mine, theirs))
                blockers.Add(
                    $"{jet.Registration} flies {Possessive(others.First(o => o.Id == theirs.ContractId).ClientName)} " +
                    $"contract at {Stamp(theirs.DepartsUtc)}, when this one's {Stamp(mine.DepartsUtc)} " +
                    "flight needs it: name another aircraft.");
        }
        return blockers;
    }
}
