using BelveRo.Core.Airports;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Facilities;

/// <summary>Options for the NPC choice of where to keep an owned aircraft. Off by default.</summary>
public sealed class BasingOptions
{
    /// <summary>Whether aircraft may be kept off home base.</summary>
    public bool Enabled { get; set; }
    /// <summary>The share of the fuel at home that counts toward a base, in percent.</summary>
    public double HomeFuelPercent { get; set; } = 50;
    /// <summary>Reference margin for a chartered leg, in percent.</summary>
    public double ContractMarginPercent { get; set; } = 40;
    /// <summary>The hangar rent's factor by airport tier.</summary>
    public Dictionary<string, double> HangarTierFactor { get; set; } = new();
    /// <summary>A class's worth to a base per aircraft-year.</summary>
    public Dictionary<string, decimal> ScoreWorthPerAircraftYear { get; set; } = new();
    /// <summary>The factor on that worth by style.</summary>
    public Dictionary<string, double> StyleWorthFactor { get; set; } = new();
    /// <summary>What a new base must gain over the current one, as a percent, before a move is worth it.</summary>
    public double MoveGainPercent { get; set; } = 10;
    /// <summary>How far a base's score may drop before the aircraft leaves it.</summary>
    public double LeaveScoreDrop { get; set; } = 0.5;
    /// <summary>Days between reviews of a base.</summary>
    public int ReviewDays { get; set; } = 365;
    /// <summary>The most first basings made in a day.</summary>
    public int MaxFirstBasingsPerDay { get; set; } = 500;
}
