/*
 * The fleet facts the management offers and the cap are decided from: the company's own classes
 * beside its managed ones, the cap's blocker when one aircraft leaves, whether a named pilot can
 * fly a managed aircraft, which types an owner's aircraft is drawn from, and the owner's aircraft
 * itself, drawn from the seed or taken from a market listing, and what a charter on a managed
 * aircraft is judged against. The agreements these build are only filled in; the callers add and
 * save them.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class ManagementService
{
    /// <summary>
    /// The company's own aircraft classes (every tenure but managed and rented) and the classes
    /// of its managed aircraft and open offers, as the cap compares them.
    /// </summary>
    internal static async Task<(List<AircraftClass> Own, List<AircraftClass> Managed)> ClassesAsync(
        SaveDbContext db, Guid companyId, CancellationToken ct)
    {
        var own = await db.Aircraft.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(a => a.CompanyId == companyId && a.DeletedUtc == null
                && a.Tenure != AircraftTenure.Managed && a.Tenure != AircraftTenure.Rented)
            .Select(a => a.Type.Class).ToListAsync(ct);
        var types = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName, t => t.Class, ct);
        var managed = (await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(a => a.CompanyId == companyId && (a.Status == ManagementStatus.Offered
                    || a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice))
                .Select(a => a.TypeName).ToListAsync(ct))
            .Where(types.ContainsKey).Select(n => types[n]).ToList();
        return (own, managed);
    }

    /// <summary>
    /// What the cap says when <paramref name="leaving"/> leaves the company's own fleet (sold or
    /// handed back): the blocker text, or null when the managed aircraft stay covered or the
    /// options are off.
    /// </summary>
    internal static async Task<string?> CapBlockerAsync(SaveDbContext db, Aircraft leaving, ManagementOptions? o,
        CancellationToken ct)
    {
        if (o is not { Enabled: true }) return null;
        var (own, managed) = await ClassesAsync(db, leaving.CompanyId, ct);
        var cls = leaving.Type?.Class
            ?? await db.AircraftTypes.AsNoTracking().Where(t => t.Id == leaving.AircraftTypeId).Select(t => t.Class).FirstAsync(ct);
        own.Remove(cls);
        return Management.CapBlocker(own, managed, o);
    }

    /// <summary>Why the named pilot can't fly the managed aircraft; null when no pilot is named or they can.</summary>
    private static async Task<string?> PilotProblemAsync(SaveDbContext db, Guid? pilotId, AircraftType type, CancellationToken ct)
    {
        if (pilotId is not { } id) return null;
        var pilot = await db.Crew.AsNoTracking().SingleOrDefaultAsync(c => c.Id == id, ct);
        if (pilot is null || pilot.Status != CrewStatus.Hired) return "That pilot isn't on the crew.";
        var flies = await db.ManagementAgreements.AsNoTracking().AnyAsync(a => a.PilotId == id
            && (a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice), ct);
        return flies ? $"{pilot.Name} already flies a managed aircraft; the {type.DisplayName} needs its own pilot." : null;
    }

    /// <summary>The types of <paramref name="cls"/> an owner's aircraft is drawn from: those the year check keeps.</summary>
    private List<AircraftType> DrawableTypes(IReadOnlyList<AircraftType> types, AircraftClass cls, IReadOnlySet<string> leftOut) =>
        types.Where(t => t.Class == cls && !leftOut.Contains(t.JetCardName)).ToList();

    /// <summary>
    /// The owner's aircraft, drawn from the seed: one of the drawable types, its age and condition
    /// in the market listings' ranges, a class year's hours a year, and a free registration at the
    /// owner's home.
    /// </summary>
    private async Task<ManagementAgreement> DrawnAsync(SaveDbContext db, IReadOnlyList<AircraftType> drawable, Client client,
        long seed, DateTime now, CancellationToken ct)
    {
        var key = $"{seed}:{client.Id}:managed";
        var type = Seeded.Pick(key + ":type", drawable);
        var ages = _fleetOptions.ListingAgeYears is { Length: 2 } a ? a : [1, 25];
        var condition = _fleetOptions.ListingCondition is { Length: 2 } c ? c : [70, 95];
        var age = Seeded.Int(key + ":age", ages[0], ages[1]);
        return new ManagementAgreement
        {
            TypeName = type.JetCardName,
            Registration = await _fleet.NewRegistrationAsync(db, client.HomeIcao, ct),
            YearBuilt = now.Year - age,
            AirframeHours = Math.Round(age * _fleetOptions.HoursPerYear(type.Class), 1),
            ConditionPercent = Math.Round((double)Seeded.Range(key + ":condition", (decimal)condition[0], (decimal)condition[1]), 1),
            BaseIcao = client.HomeIcao,
        };
    }

    /// <summary>Whether the agreement places an aircraft with the company: offered, active or on notice.</summary>
    private static bool Placing(ManagementAgreement a) =>
        a.Status is ManagementStatus.Offered or ManagementStatus.Active or ManagementStatus.Notice;

    /// <summary>The owner's aircraft taken from a market listing of <paramref name="type"/>.</summary>
    private static ManagementAgreement OfferFrom(AircraftListing listing, AircraftType type) => new()
    {
        ListingId = listing.Id,
        TypeName = type.JetCardName,
        Registration = listing.Registration,
        YearBuilt = listing.YearBuilt,
        AirframeHours = listing.AirframeHours,
        ConditionPercent = listing.ConditionPercent,
        BaseIcao = listing.LocationIcao,
    };

    /// <summary>
    /// What a charter on a managed aircraft is judged against: the owner's allowance used and this
    /// trip's hours, its days away, pets, whether an owner's trip on the aircraft overlaps it, and a
    /// freelance job. Null when the aircraft isn't under a live management agreement or the trip is
    /// the owner's own.
    /// </summary>
    internal static async Task<ManagedCharterCheck?> CharterCheckAsync(SaveDbContext db, Aircraft jet, Trip trip,
        CancellationToken ct)
    {
        if (jet.Tenure != AircraftTenure.Managed || jet.ManagementId is not { } id || trip.IsOwnerTrip) return null;
        var a = await db.ManagementAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .FirstOrDefaultAsync(x => x.Id == id && (x.Status == ManagementStatus.Active || x.Status == ManagementStatus.Notice), ct);
        if (a is null) return null;
        var departs = TripRules.DepartsUtc(trip);
        var ends = Itinerary.EndsUtc(trip);
        var overOwner = await db.Trips.AsNoTracking().AnyAsync(t => t.Id != trip.Id && t.IsOwnerTrip
            && t.ManagementId == id && t.Status == TripStatus.Booked
            && t.DepartureWindowStartUtc < ends && t.DepartureWindowEndUtc > departs, ct);
        return new ManagedCharterCheck(a.AllowanceUsedHours, trip.EstimatedBlockHours, a.AllowanceHours,
            Math.Max(0, (ends - departs).TotalDays), Management.PetAboard(trip), a.NoPets, overOwner,
            Freelance: trip.IsFreelance);
    }
}
