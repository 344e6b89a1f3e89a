/*
 * Picking a stand by hand for the leg in the stand panel: refused with its reason when the stand
 * can't be had now, else kept on the leg through the stand service and the panel redrawn around it.
 */
using BelveRo.Core.Airports;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel
{
    /// <summary>Picks a stand for the panel's leg, from the list or the map.</summary>
    async Task PickAsync(StandRow row)
    {
        if (_stands is null || _standLeg is not { } leg) return;
        if (WhyNotPicked(row, leg.Id) is { } why) { StandLine = why; return; }
        var chosen = await _stands.PickAsync(leg, Current(row) ?? row, _standAll);
        if (chosen is null) { StandLine = $"{row.Label} couldn't be kept for the leg: pick another."; return; }
        Show(_standList, _standAll, chosen, leg.ToIcao);
    }
}
