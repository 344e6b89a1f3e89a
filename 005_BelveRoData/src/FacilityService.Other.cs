/*
 * Another version's hangar offers, moved out of FacilityService.Standing.cs: a list of open tier stands
 * pinned to the based-operator terms (FboOptions.ScoreMidpoint, FboDeals.BasedTermsAsync,
 * HangarFees). This version's HangarsAsync lists the fleet's aircraft with their hangars, in
 * FacilityService.Hangars.cs.
 */
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed partial class FacilityService
{
    /// <summary>The hangar offers on the board; empty while hangar nights are off.</summary>
    public async Task<IReadOnlyList<HangarOffer>> HangarsAsync(CancellationToken ct = default)
    {
        if (!_options.HangarNights.Enabled) return [];
        // The midpoint weights the score midpoint five parts to one part 100, so a midpoint of 40
        // gives (200 + 100) / 6 = 50.
        double midpoint = (FboOptions.ScoreMidpoint * 5 + 100) / 6;
        var (basedBase, basedAdj) = await FboDeals.BasedTermsAsync(_options, Basing, midpoint, Now, ct);
        // The open tier stands are pinned so that none falls below the based-operator terms.
        return FboDeals.PinnedToFloor(HangarFees.OpenTierStands(_options, midpoint), basedBase, basedAdj);
    }
}
