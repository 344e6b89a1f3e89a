/*
 * Sizes circles for aircraft and the player, and picks a charter stand by walking StandPicker's
 * ranked list and taking the first row that is fit, free, at the FBO and clear of every held spot.
 * HeldSpot and SpotOf turn chosen stands into the RampSpot circles that StandFor then avoids.
 * PlayerSpot makes the player's circle from the same RampTrafficOptions margins.
 */
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Ramp;

/// <summary>
/// The rules that decide where an arriving aircraft parks.
/// </summary>
public static class RampParkingRules
{
    /// <summary>
    /// The stand a charter aircraft parks at: the first ranked stand that
    /// fits, is free, sits at the FBO and overlaps no held spot. Regionals
    /// and VVIP aircraft ask for clear ground, and the span used is the
    /// larger of the class's own and the class it is shown as. Null when
    /// no such stand comes first, and the parking falls to the sim.
    /// </summary>
    public static SimStand? StandFor(
        IReadOnlyList<SimStand> stands,
        (double Latitude, double Longitude)? fbo,
        AircraftClass cls,
        IReadOnlyList<(double Latitude, double Longitude)> traffic,
        IReadOnlyCollection<RampSpot> held,
        StandOptions o,
        AircraftClass? shownAs = null)
    {
        // Without an FBO position or any stands there is nothing to rank, so the sim's own parking
        // is used.
        if (fbo is null || stands.Count == 0)
        {
            return null;
        }

        // Clear ground is asked for when either the real class or the displayed class is Regional
        // or Vvip.
        var clearGround = cls is AircraftClass.Regional or AircraftClass.Vvip
            || shownAs is AircraftClass.Regional or AircraftClass.Vvip;
        // SpanFor may give null. The shown class's span replaces it when this one is null or
        // smaller: an own span of 20 with a shown span of 30 ranks with 30.
        var span = StandPicker.SpanFor(null, cls, o);
        if (shownAs is { } shown)
        {
            var shownSpan = StandPicker.SpanFor(null, shown, o);
            if (shownSpan is { } shownGate
                && (span is not { } wantedSpan || shownGate > wantedSpan))
            {
                span = shownGate;
            }
        }

        // The loop stops at the first ranked row that does not fit, is taken or is off the FBO, so
        // no stand ranked below it is tried. Only an overlap with a held spot moves on to the next
        // row.
        foreach (var row in StandPicker.Rank(stands, span, fbo, traffic, clearGround, o))
        {
            if (!row.Fits || !row.Free)
            {
                break;
            }

            if (!row.AtFbo)
            {
                break;
            }

            // With no held spots Any is false, and the first fit, free FBO stand is taken.
            if (!held.Any(h => Overlaps(h, row.Stand)))
            {
                return row.Stand;
            }
        }

        return null;
    }

    /// <summary>True when a spot and a stand's circle touch or cross.</summary>
    public static bool Overlaps(RampSpot spot, SimStand stand) =>
        StandPicker.Metres(spot.Latitude, spot.Longitude, stand.Latitude, stand.Longitude)
        < spot.RadiusM + stand.RadiusM;

    /// <summary>True when two metre-radius spots touch or cross.</summary>
    public static bool Overlaps(RampSpot a, RampSpot b) =>
        StandPicker.Metres(a.Latitude, a.Longitude, b.Latitude, b.Longitude)
        < a.RadiusM + b.RadiusM;

    /// <summary>A ramp spot's circle.</summary>
    public static RampSpot SpotOf(Airports.ChosenStand stand) =>
        new(stand.Latitude, stand.Longitude, stand.RadiusM);

    /// <summary>
    /// The space a ramp aircraft holds once it has settled: its parking
    /// circle or a wingspan circle, whichever is larger.
    /// </summary>
    public static RampSpot HeldSpot(Airports.ChosenStand stand, double? wingspanM, RampTrafficOptions o)
    {
        // A wingspan is used only when it is above 0 and below 120 metres. An 11 m span gives 5.5
        // + 3 = 8.5 with the default margin, and a stand radius of 12 then wins.
        var metres = wingspanM is > 0 and < 120
            ? wingspanM.Value / 2 + o.PlayerMarginM
            : o.PlayerMinRadiusM;
        return new RampSpot(stand.Latitude, stand.Longitude, Math.Max(stand.RadiusM, metres));
    }

    /// <summary>
    /// The player's own space while it is on the ground, widened to the
    /// taxi clearance while it is moving.
    /// </summary>
    public static RampSpot PlayerSpot(
        double latitude,
        double longitude,
        double? wingspanM,
        RampTrafficOptions o,
        bool moving = false)
    {
        // Taxi clearance counts only while moving, and a negative setting is treated as 0.
        var clearance = moving ? Math.Max(0, o.TaxiClearanceM) : 0;
        var own = wingspanM is > 0 and < 120 ? wingspanM.Value : 0;
        // A 36 m span gives 36 / 2 + 3 = 21, above the minimum of 15. Moving, the 150 m clearance
        // is larger and becomes the radius.
        return new RampSpot(
            latitude,
            longitude,
            Math.Max(clearance, Math.Max(o.PlayerMinRadiusM, own / 2 + o.PlayerMarginM)));
    }
}
