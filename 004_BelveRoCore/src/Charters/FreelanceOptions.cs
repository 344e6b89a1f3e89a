/*
 * Plain settable settings for freelance operator pools; the class stores values and checks none of
 * them, so their ranges and units come only from the code that reads them.
 */
namespace BelveRo.Core.Charters;

// The settings every freelance pool is read with.
public sealed class FreelanceOptions
{
    public int BoardSize { get; set; }
    // A region's own operators.
    public int OperatorsPerRegion { get; set; }
    // Share of the public charter price an operator is after.
    public double NativeSharePercent { get; set; }
    // What the player banks of the public charter price on a freelance leg.
    public decimal PilotSharePercent { get; set; }
    /// <summary>
    /// Travel cost is given as a fixed USD base plus a USD amount per nautical mile.
    /// </summary>
    public decimal TravelBaseUsd { get; set; }
    public decimal TravelPerNmUsd { get; set; }
    /// <summary>
    /// Base hours of travel time, kept apart from the in-region base below.
    /// </summary>
    public double TravelBaseHours { get; set; }
    // Cruise speed used to time the repositioning legs that get them to your pickup point.
    public double TravelKtas { get; set; }
    public double TravelInRegionBaseHours { get; set; }
    // An inbound operator's own ground time at its next stop, whatever the player takes.
    public double OperatorRepositionGroundHours { get; set; }
    // Cruise speed used to time an inbound operator's own repositioning leg to its next stop.
    public double OperatorRepositionKtas { get; set; }
    // Jets per owner, and how often each class turns up in a fleet.
    public int[] FleetSize { get; set; } = [];
    /// <summary>
    /// Keyed by class name as a string; a class missing from the map has no weight here.
    /// </summary>
    public Dictionary<string, double> FleetClassWeights { get; set; } = [];
    /// <summary>
    /// Starts empty rather than null, as do the other collections, when the settings leave it out.
    /// </summary>
    public List<string> OperatorNameSuffixes { get; set; } = [];
}
