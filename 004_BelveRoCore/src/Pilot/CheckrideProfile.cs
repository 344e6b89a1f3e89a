/*
 * Builds a checkride card from a booking and grades a flown ride against it. Card derives the
 * altitude from the field's elevation and draws the heading through Fuel.Seeded.Int, keyed on the
 * booking id. Misses checks both ends of the flight against the card's field. It then keeps the
 * airborne samples in time order and passes them to LongestLevelLeg, which tests each sample with
 * AngleDiff. An empty list of misses means the ride passed.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Pilot;

/// <summary>
/// What a checkride asks of the pilot: a heading, and a level leg at a prescribed altitude, flown from the
/// school's own field and back to it. The card is generated from the booking; the crediting is pure over the
/// sim samples of the ride and the flight they became, so a test can fly it without one.
/// </summary>
public sealed record CheckrideCard(string AirportIcao, int AltitudeFt, int HeadingDeg);

public static class CheckrideProfile
{
    /// <summary>What the day's card asks: the field's elevation plus this much, rounded to the nearest five hundred, and a heading picked from the booking.</summary>
    public static CheckrideCard Card(string airportIcao, double elevationFt, Guid bookingId, CheckrideOptions options)
    {
        // For example, elevation 1,230 plus 3,000 gives 4,230, and 8.46 fives-hundreds round to 8,
        // so the card altitude is 4,000 ft. An exact midpoint such as 4,250 rounds to even, which
        // also gives 4,000.
        var altitude = (int)(Math.Round((elevationFt + options.AltitudeAboveAirportFt) / 500.0) * 500);
        // The draw is scaled by ten, so the heading is always a whole multiple of ten degrees,
        // starting at 10.
        var heading = Fuel.Seeded.Int($"checkride-heading:{bookingId}", 1, 36) * 10;
        return new CheckrideCard(airportIcao, altitude, heading);
    }

    /// <summary>
    /// Whether the ride flew the card: the trip runs out and back to the field, and somewhere on it there was
    /// an unbroken leg of at least <c>LevelMinutes</c> within tolerance of the card, level and on heading.
    /// </summary>
    public static IReadOnlyList<string> Misses(CheckrideCard card, FlightLog flight, IReadOnlyList<SimSample> samples, CheckrideOptions options)
    {
        var misses = new List<string>();
        // The field names are compared case-insensitively. Each end is checked on its own, so a
        // ride can collect both misses.
        if (!string.Equals(flight.DepartureIcao, card.AirportIcao, StringComparison.OrdinalIgnoreCase))
            misses.Add($"It has to start at the school ({card.AirportIcao}); this one started at {flight.DepartureIcao}.");
        if (!string.Equals(flight.ArrivalIcao, card.AirportIcao, StringComparison.OrdinalIgnoreCase))
            misses.Add($"It has to land back at the school ({card.AirportIcao}); this one ended at {flight.ArrivalIcao ?? "no airport"}.");

        // Ground samples are dropped. Sorting by wall clock matters because LongestLevelLeg
        // measures time between successive samples.
        var airborne = samples.Where(s => !s.OnGround).OrderBy(s => s.WallUtc).ToList();
        // An empty or never-close sample list returns here with only the field misses and this
        // one, since no level leg could then exist.
        if (!airborne.Any(s => Math.Abs(s.AltitudeFt - card.AltitudeFt) <= options.AltitudeToleranceFt))
        {
            misses.Add($"It never reached {card.AltitudeFt:N0} ft (within {options.AltitudeToleranceFt:0} ft).");
            return misses;
        }

        var best = LongestLevelLeg(card, airborne, options).TotalMinutes;
        if (best < options.LevelMinutes)
            misses.Add($"It needs {options.LevelMinutes:0.#} minutes level at {card.AltitudeFt:N0} ft (±{options.AltitudeToleranceFt:0}) " +
                $"on heading {card.HeadingDeg:000}° (±{options.HeadingToleranceDeg:0}°); the best was {best:0.#}.");
        return misses;
    }

    /// <summary>
    /// The length of the longest unbroken run of samples within tolerance of the card: level, and on heading.
    /// The heading is the magnetic one where any sample carries it, the true one where every sample reads zero.
    /// </summary>
    public static TimeSpan LongestLevelLeg(CheckrideCard card, IReadOnlyList<SimSample> airborne, CheckrideOptions options)
    {
        // A magnetic heading of exactly zero on every sample is read as missing, and the true
        // heading is used instead. A single nonzero magnetic reading makes the whole ride use
        // magnetic headings.
        var headerless = !airborne.Any(s => s.HeadingMagneticDeg != 0);
        DateTime? runStart = null;
        var best = TimeSpan.Zero;
        foreach (var s in airborne)
        {
            var heading = headerless ? s.HeadingTrueDeg : s.HeadingMagneticDeg;
            // A run starts at the first sample inside both tolerances and is kept by ??= while the
            // samples stay inside. Any sample outside either tolerance resets it.
            if (Math.Abs(s.AltitudeFt - card.AltitudeFt) <= options.AltitudeToleranceFt && AngleDiff(heading, card.HeadingDeg) <= options.HeadingToleranceDeg)
                runStart ??= s.WallUtc;
            else
                runStart = null;
            // The length runs from the run's first sample to the current one, so a lone sample
            // scores zero. For example, samples at 10:00, 10:01 and 10:03 in tolerance, followed
            // by 10:04 out, give three minutes, with the gaps counted as level.
            if (runStart is { } start && s.WallUtc - start > best) best = s.WallUtc - start;
        }
        return best;
    }

    /// <summary>The smaller angle between two headings, 0 to 180.</summary>
    public static double AngleDiff(double a, double b)
    {
        // C# % keeps the sign of its left operand, so 360 is added and the modulus taken again.
        // For example, a=10 and b=350 give -340, then 20. With a=350 and b=10 the result is 340,
        // which is over 180, so it becomes 20.
        var diff = Math.Abs(((a - b) % 360 + 360) % 360);
        return diff > 180 ? 360 - diff : diff;
    }
}
