/*
 * Holds one type's catalogue facts. SimModelText goes through Named, so with Sim left at Unknown
 * it is an empty string.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Pilot;

/// <summary>
/// What the rating catalogue says about one flyable type, and the sim it is flown in.
/// </summary>
public sealed record AircraftRatingInfo(
    string TypeName,
    Powerplant Powerplant,
    int Engines,
    string TypeRating,
    SimModel Sim = SimModel.Unknown,
    string? ModelName = null)
{
    public string SimModelText => Sim.Named(ModelName);
}
