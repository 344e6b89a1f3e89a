/*
 * Checks one aircraft against one charter job and returns a CharterFit. Owner policy, the
 * requested class, the seat count and working-flight Wi-Fi can each add a blocker string. The
 * longest leg's fuel stops and the destination runway only produce notes. The upgrade bonus is
 * priced for any class gap.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Charters;

/// <summary>Why a tail can't fly a job (any blockers) — and what the job is worth to it if it can.</summary>
/// <remarks>
/// The two distinct reasons a tail can't take a job are the job outgrowing the aircraft (class, seats, cabin —
/// <see cref="Blockers"/>) and the managed world switching it off (owner works, autonomy policy —
/// <c>ManagedCharterCheck</c>). Both feed the same blockers list — eligibility is about the offer, not which
/// seat of the brain withheld it.
/// </remarks>
public sealed record CharterFit(
    IReadOnlyList<string> Blockers,
    string RunwayNote,
    decimal UpgradeBonus,
    string? FuelStopNote = null)
{
    /// <summary>
    /// Only blockers decide eligibility, so a ✗ runway note or a fuel-stop note never makes a job
    /// ineligible.
    /// </summary>
    public bool IsEligible => Blockers.Count == 0;
}

/// <summary>Can this tail's cabin and runway take this job — shared by the board, the fleet list, and the sim.</summary>
public static class CharterEligibility
{
    /// <param name="job">The job under a tail's nose.</param>
    /// <param name="type">That tail's type — its class, its range, its book takeoff and landing.</param>
    /// <param name="options">The fleet's knobs — fuel policy for the job's longest leg.</param>
    /// <param name="upgradeMaxPercent">
    /// The cap, in percent, on the bonus for flying the job on a larger class than the client asked for.
    /// </param>
    /// <param name="tail">
    /// The tail's own registration, seats and Wi-Fi. Null reads the type's book seating and skips the cabin checks.
    /// </param>
    public static CharterFit Evaluate(
        Trip job,
        AircraftType type,
        CharterOptions options,
        decimal upgradeMaxPercent,
        TailCabin? tail = null,
        CabinOptions? cabin = null,
        ManagedCharterCheck? managed = null,
        ManagementOptions? management = null)
    {
        // Every check appends here instead of returning early, so the fit lists all reasons a job
        // is refused at once.
        var blockers = new List<string>();

        // Management first: it is the owner's instruction outranking the job itself. Whether the pet's aboard is
        // asked here, where the whole job is in hand; the rest of the check is the brain's.
        if (managed is not null && management is not null)
        {
            // The with expression rewrites PetAboard from this job before the check runs,
            // overriding whatever the caller set. Management is checked only when both managed and
            // management are supplied.
            var withheld = Management.Management.CharterBlocker(managed with { PetAboard = Management.Management.PetAboard(job) }, management);
            // A null result means the owner's rules allow the job.
            if (withheld is not null) blockers.Add(withheld);
        }

        // The check relies on class ordering, so a type exactly at the job's minimum class passes.
        if (type.Class < job.MinClass)
            blockers.Add($"Client wants {ClassProfiles.WithArticle(job.MinClass)} or larger");

        // This owner's plane seats its own cabin — the corporate layout, or what it carries past the book maximum.
        if ((tail is null ? type.MaxPax : tail.Seats) is { } seats && job.Pax > seats)
            blockers.Add(seats < type.MaxPax
                ? $"{job.Pax} passengers; {tail!.Registration}'s executive layout seats {seats}"
                : $"{job.Pax} passengers; the {type.Icao} seats {seats}");

        // A working flight on a tail with dead patches needs the cabin policy's backing, which on Wi-Fi-less gear
        // can mean no working flight at all.
        if (job.IsWorkingFlight && cabin is { Enabled: true } && tail is not null)
            if (CabinRules.WorkingFlightBlocker(tail.Wifi, job.WifiCoveredPercent, tail.Registration, cabin) is { } workingBlocker)
                blockers.Add(workingBlocker);

        // Covers every leg of the itinerary; with no legs the trip's own distance stands.
        var maxLeg = Itinerary.Of(job).Select(l => l.DistanceNm).DefaultIfEmpty(job.DistanceNm).Max();
        // The stop count comes from the longest single leg. For legs of 800 and 1,500 nm, the
        // 1,500 nm leg decides.
        var stops = FuelStops.StopsNeeded(maxLeg, type, options.FuelStops);
        // One stop reads "a fuel stop" and three read "3 fuel stops". Zero stops leaves the note
        // null.
        string? fuelStopNote = stops > 0
            ? $"Needs {(stops == 1 ? "a fuel stop" : $"{stops} fuel stops")}: {FuelStops.BeyondReach(maxLeg, type, options.FuelStops)}"
            : null;

        // The bonus is computed even when blockers exist, from the job price, the requested and
        // actual class, the per-class percent and the upgradeMaxPercent cap.
        return new CharterFit(blockers, RunwayNote(job, type), CharterPricing.UpgradeBonus(
            job.Price, job.MinClass, type.Class, job.UpgradeBonusPercentPerClass, upgradeMaxPercent), fuelStopNote);
    }

    private static string RunwayNote(Trip job, AircraftType type)
    {
        // A missing book figure prints as "?" rather than omitting that half of the text.
        var book = $"{type.Icao} book takeoff {(type.TakeoffFt is { } t ? $"{t:N0} ft" : "?")}, " +
                   $"landing {(type.LandingFt is { } l ? $"{l:N0} ft" : "?")}";

        // A runway length of zero or less is treated as having no hard runway, and always gets ✗
        // whatever the aircraft's figures.
        if (job.DestinationRunwayFt <= 0)
            return $"✗ {job.DestinationIcao}: no hard runway ({book})";

        // The longer of the two book distances decides, and a missing one counts as 0. With
        // takeoff 4,200 and landing 3,100, the requirement is 4,200: a 5,000 ft runway gets ✓ and
        // a 4,000 ft one gets ✗.
        var required = Math.Max(type.TakeoffFt ?? 0, type.LandingFt ?? 0);
        // When both book figures are missing, required is 0 and the mark is "?", because the fit
        // can't be judged.
        var mark = required == 0 ? "?" : job.DestinationRunwayFt >= required ? "✓" : "✗";

        return $"{mark} {job.DestinationIcao} runway {job.DestinationRunwayFt:N0} ft ({book})";
    }
}
