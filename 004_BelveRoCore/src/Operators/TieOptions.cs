/*
 * Holds the settings for ties formed from the customer's side: a per-tier price uplift while a tie
 * is active, partner demand factors, and the win-back window and take factor for a lapsed tie.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Randomness;

namespace BelveRo.Core.Operators;

/// <summary>
/// The business/VIP tie (TOD.5): a relationship formed from the
/// customer's side.
/// </summary>
public sealed class TieOptions
{
    /// <summary>
    /// Off by default, with a zero win-back window and an empty dictionary and array.
    /// </summary>
    public bool Enabled { get; set; }
    public int WinBackDays { get; set; }
    /// <summary>A tier's month pitchable scales by (1 + p/100) while a tie
    /// with it is active, from any side (e.g. vip: 15).</summary>
    public Dictionary<string, double> HealthPricePercent { get; set; } = new();
    /// <summary>The city-demand factors a partner applies per tie kind.</summary>
    public double[] RenterDemandFactor { get; set; } = [];
    /// <summary>A lapsed tie's win-back pitchable, against the
    /// unlocked-tier month.</summary>
    public double WinBackTakeFactor { get; set; } = 1.0;
}
