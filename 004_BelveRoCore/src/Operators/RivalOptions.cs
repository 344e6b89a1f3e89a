/*
 * Holds the settings for how a strong rival in a customer's business sector weighs on that
 * customer: price and floor scaling, a reputation charge, a longer delivery window and live
 * undercut cuts. Each effect is a dictionary keyed by name, and the class only carries values,
 * doing no calculation itself.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Randomness;

namespace BelveRo.Core.Operators;

// The diegetic rival-presence seam (TOD.5): customers price, floor and
// record against a strong rival in their business sector.
public sealed class RivalOptions
{
    /// <summary>
    /// Off by default, and every dictionary starts empty.
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>Count-share thresholds, 0-100 (sectors not listed
    /// drop out).</summary>
    public Dictionary<string, double> SharePercent { get; set; } = new();
    /// <summary>The pitchable price scales by (1 + rival-top x p/100).</summary>
    public Dictionary<string, double> PricePercent { get; set; } = new();
    /// <summary>The floor rises by (1 + rival-top x p/100).</summary>
    public Dictionary<string, double> FloorPercent { get; set; } = new();
    /// <summary>Reputation paid when a flown delivery is one of the
    /// customer's own market's top rivals (the low-tier
    /// push-back).</summary>
    public Dictionary<string, double> ReputationPoints { get; set; } = new();
    /// <summary>The customer-need delivery window stretches by
    /// (1 + rival-top x p/100), days; rounds up, <=0 leaves it
    /// be.</summary>
    public Dictionary<string, double> LatePercent { get; set; } = new();
    /// <summary>Live undercut price cuts by rival band-top share, e.g.
    /// high: [3, 6] for 50-100; fixed rate per band, no draw.</summary>
    public Dictionary<string, double[]> UndercutPercent { get; set; } = new();
}
