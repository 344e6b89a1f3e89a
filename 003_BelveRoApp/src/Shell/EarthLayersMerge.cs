/*
 * Lays a layer's legs, pins and areas over the open page's Earth view. For each kind it keeps the
 * last two input lists and their merged result, so repeat calls with the same lists reuse that
 * result instead of building new ones. Each call that merges still returns a new copy of the view.
 */
using System.Collections.Generic;
using System.Linq;
using BelveRo.App.Controls;

namespace BelveRo.App.Shell;

/// <summary>The merges a layer does over the open page's earth, and the lists they made from.</summary>
internal sealed class EarthLayersMerge
{
    private (IReadOnlyList<EarthLeg> page, IReadOnlyList<EarthLeg> layer, IReadOnlyList<EarthLeg> both)? _legs;
    private (IReadOnlyList<EarthPin> page, IReadOnlyList<EarthPin> layer, IReadOnlyList<EarthPin> both)? _pins;
    private (IReadOnlyList<EarthArea> page, IReadOnlyList<EarthArea> layer, IReadOnlyList<EarthArea> both)? _areas;

    /// <summary>The layer marks laid over <paramref name="view"/>; the view as it is when there is none or no marks.</summary>
    public EarthView Over(EarthView? view, EarthLayersFeed.Marks marks) =>
        view is null || marks.IsEmpty
            ? view!
            : view with
            {
                Legs = Merged(ref _legs, view.Legs, marks.Legs, (page, layer) => [.. page, .. layer]),
                Pins = Merged(ref _pins, view.Pins, marks.Pins, (page, layer) => [.. page, .. layer]),
                Areas = Merged(ref _areas, view.Areas ?? [], marks.Areas, (page, layer) =>
                {
                    //an area fits a map once: a layer's copy of one the page drew waits
                    var drawn = page.Select(area => area.Id).OfType<string>().ToHashSet();
                    List<EarthArea> all = [.. page];
                    // Layer areas with no id always join, and one whose id the page already has is
                    // dropped: page ids a and layer ids a, null, b give the page's a, then the
                    // null-id area, then b.
                    all.AddRange(layer.Where(area => area.Id is null || !drawn.Contains(area.Id)));
                    return all;
                }),
            };

    /// <summary>The page list merged with the layer list, reusing the last result when both lists are the same as last time.</summary>
    private static IReadOnlyList<T> Merged<T>(ref (IReadOnlyList<T> page, IReadOnlyList<T> layer, IReadOnlyList<T> both)? kept,
        IReadOnlyList<T> page, IReadOnlyList<T> layer, System.Func<IReadOnlyList<T>, IReadOnlyList<T>, IReadOnlyList<T>> both)
    {
        // Reuse is judged by reference, not content, so a new list with equal items is merged
        // again.
        if (kept is { } no && ReferenceEquals(no.page, page) && ReferenceEquals(no.layer, layer))
            return no.both;

        // An empty side hands back the other list itself without copying; a layer with no pins
        // returns the page's own pin list.
        var done = layer.Count == 0 ? page : page.Count == 0 ? layer : both(page, layer);
        kept = (page, layer, done);
        return done;
    }
}
