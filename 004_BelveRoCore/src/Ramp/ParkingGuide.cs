/*
 * Turns a chosen stand's position and heading into latitude and longitude for the ground crew's
 * pieces. These are a nose cone on the heading line, an optional second nose cone further out,
 * wing cones when a wingspan is known, and the marshaller beyond the nose. Every offset goes
 * through Along, and every piece faces opposite the stand heading.
 */
using BelveRo.Core.Airports;

namespace BelveRo.Core.Ramp;

/// <summary>
/// Where the ground crew places the world's cone set. Kept apart from the assignment:
/// which stand and at what angle is the world's business and answered by
/// <see cref="StandGeometry.Choose"/>; where to draw it is the client's, and lives here
/// so the rule can be proved against a walk-in without a client running.
///
/// One set, not two: the player is one and flies one aircraft. So the cone is aimed at the stand
/// and held to its length.
/// </summary>
public static class ParkingGuide
{
    /// <summary>The library's cone; co-ordinate markers are for the editor, not the game.</summary>
    public const string ConeTitle = "Cone_Medium";

    /// <summary>The library's marshaller; no arm lifts in this build, so the man stands and clears.</summary>
    public const string LampTitle = "Marshaller_Stick";

    /// <summary>
    /// Where the crew puts the set, as positions the client does not compute again. Each piece
    /// faces back down the stand's heading line.
    /// </summary>
    public static Guide For(ChosenStand stand, double? noseAheadM, double? lengthM, double? wingspanM,
                            StandOptions o)
    {
        // The nose measured from the model; absent, it is taken as a share of the length.
        bool sim = noseAheadM is > 0;
        // Without a positive measured nose offset, the length is multiplied by ConeNoseShare, with
        // 16 m used when the length is missing or not positive.
        double nose = sim ? noseAheadM!.Value
            : ((lengthM is > 0 ? lengthM.Value : 16.0) * o.ConeNoseShare);

        // Brings any heading into [0, 360): -90 becomes 270, because % keeps the dividend's sign.
        double heading = ((stand.HeadingTrue % 360) + 360) % 360;
        double facing = (heading + 180) % 360;
        // The second cone and the marshaller are measured on from this point, so they always stay
        // beyond the first nose cone.
        double pastNose = nose + o.ConeNoseClearM;

        var nearNose = Along(stand, heading, pastNose, 0, facing);

        // A second nose cone a further gap along the line, when the gap is set and falls short
        // of the marshaller.
        Spot? second = o.ConeNoseGapM > 0 && o.ConeNoseGapM < o.ConeMarshallerBeyondM
            ? Along(stand, heading, pastNose + o.ConeNoseGapM, 0, facing)
            : null;

        Spot? left = null, right = null;

        // Only a span above 0 and under 120 m places wing cones. Otherwise both stay null, and
        // Cones skips them.
        if (wingspanM is > 0 and < 120)
        {
            double side = (wingspanM.Value / 2) + o.ConeWingClearM;
            left = Along(stand, heading, 0, -side, facing);
            // Both wing cones sit abeam the stand point, at half the span plus clearance; a
            // negative side lies left of the heading.
            right = Along(stand, heading, 0, +side, facing);
        }

        var lamp = Along(stand, heading, pastNose + o.ConeMarshallerBeyondM, 0, facing);

        return new Guide(nearNose, left, right, lamp, sim, second);
    }

    /// <summary>
    /// `ahead` along the heading line and `side` across it, metres from the spot, to latitude
    /// and longitude by the metres-per-degree at the spot.
    /// </summary>
    private static Spot Along(ChosenStand stand, double heading, double ahead, double side, double facing)
    {
        double h = heading * Math.PI / 180;
        // The rotation puts a positive side to the right of the heading: at heading 90, ahead runs
        // east and a positive side runs south.
        double north = (Math.Cos(h) * ahead) - (Math.Sin(h) * side);
        double east = (Math.Sin(h) * ahead) + (Math.Cos(h) * side);

        // Converts metres to degrees with 110,574 metres per degree of latitude, and 111,320 times
        // the cosine of latitude per degree of longitude. The 0.05 floor on the cosine bounds the
        // longitude step near the poles. 30 m north adds about 0.00027 degrees.
        return new Spot(
            stand.Latitude + (north / 110_574.0),
            stand.Longitude + (east / (111_320.0 * Math.Max(0.05, Math.Cos(stand.Latitude * Math.PI / 180)))),
            facing);
    }

    /// <summary>A position and the heading the piece is set to face.</summary>
    public sealed record Spot(double Latitude, double Longitude, double HeadingTrue);

    /// <summary>The set, positioned.</summary>
    public sealed record Guide(
        Spot NoseCone,
        Spot? LeftCone,
        Spot? RightCone,
        Spot Marshaller,
        bool NoseFromSim,
        // The second nose cone, a gap further along the line; else null.
        Spot? SecondNoseCone = null)
    {
        /// <summary>Every cone in the set, nose pair first.</summary>
        public IEnumerable<Spot> Cones => new[] { NoseCone, SecondNoseCone, LeftCone, RightCone }.OfType<Spot>();
    }
}
