/*
 * Builds a day pilot from a generated candidate near the airport, widens its ratings and hours to
 * fit the jet, prices it, signs it to the jet's operator and books the day fee. Both the crew row
 * and the ledger row are only added to the context, so they are written together when the caller
 * saves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
    /// One generated candidate near the airport, rated for the jet's type, signed on as a day pilot and billed.
    /// Doesn't save - the caller scopes the write.
    private async Task<CrewMember> ApplyQuickHireAsync(SaveDbContext db, string at, Aircraft jet, AircraftRatingInfo? info, CrewRole role, decimal day, Guid? tripId, CancellationToken ct)
    {
        var (major, banned) = Names();
        var region = RegionOf(at);
        // With no configured region for this id, a medium fallback region centred on the airport
        // stands in; a null region id becomes an empty one.
        var home = Regions().FirstOrDefault(r => r.Id == region) ?? new Region(region ?? "", at, RegionSize.Mid, new HashSet<string> { at }, "N%##@@", false, "", null);
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // A fresh unseeded Random makes each quick hire a different candidate.
        var m = NewCandidate(home, at, major, banned, types, new Random(), Now, null);

        // A set keeps "ME" or the type rating from appearing twice if the candidate already holds
        // them.
        var ratings = CrewRules.Ratings(m.Ratings).ToHashSet();
        ratings.Add("ME");
        if (info?.TypeRating is { } typeRating) ratings.Add(typeRating);
        m.Ratings = string.Join(';', ratings);
        // Raises hours to the minimum but never lowers them.
        m.TotalHours = Math.Max(m.TotalHours, _crewOptions.QuickHireMinHours);
        (m.MonthlySalary, m.DayRate) = PayFor(ratings, m.TotalHours, m.Service, m.Discipline, m.Handling, null, types);
        m.CompanyId = jet.CompanyId; m.Status = CrewStatus.Hired; m.Contract = CrewContract.QuickHire; m.HiredUtc = Now; m.AvailableUntilUtc = null; m.Role = role; m.HourlyRate = 0m;
        db.Crew.Add(m);

        // The fee comes from the day argument, not the computed DayRate, and is negative because
        // it is an expense.
        db.LedgerEntries.Add(new LedgerEntry { CompanyId = jet.CompanyId, OccurredUtc = Now, Category = LedgerCategory.CrewTravel, Amount = -day, TripId = tripId,
            Description = string.Create(CultureInfo.InvariantCulture, $"Day pilot: {m.Name}, {_crewOptions.QuickHireHours:0.#} h") });
        return m;
    }
}
