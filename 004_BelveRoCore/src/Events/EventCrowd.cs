namespace BelveRo.Core.Events;

/// <summary>One real event at the field, with its scale tier's effect on a flight there.</summary>
public sealed record EventCrowd(RealEvent Event, string Tier, EventCrowdTier Rules)
{
    /// <summary>"WrestleMania XLI (3-tier)": the event and its scale tier.</summary>
    public string Name => Event.Name + " (" + Tier + "-tier)";
}

/// <summary>A named scale tier of event, as it changes a flight to an airport where one is happening.</summary>
public sealed class EventCrowdTier
{
    /// <summary>The fee the operator asks: the usual fee times this. Defaults to 1, which changes nothing.</summary>
    public decimal FeeMultiplier { get; set; } = 1m;

    /// <summary>The fill percent of non-player passengers for this tier.</summary>
    public double NpcFillPercent { get; set; }

    /// <summary>A fuel surcharge, in US dollars, for a flight at this tier's crowd.</summary>
    public decimal FuelSurchargeUsd { get; set; }
}
