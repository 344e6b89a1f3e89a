/*
 * Configuration bound from the MapLayers section, listing layers switched off.
 */
namespace BelveRo.Core.Maps;

public sealed class MapLayerOptions
{
    public const string SectionName = "MapLayers";

    public List<string> Off { get; set; } = [];
}
