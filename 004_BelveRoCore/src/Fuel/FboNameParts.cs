/*
 * Word lists used to assemble generated FBO names, to skip stop words in airport names and to
 * reject reserved names.
 */
namespace BelveRo.Core.Fuel;

/// <summary>The word tables for generated FBO names - the <c>fboNameParts</c> block of <c>catalog.json</c>.</summary>
public sealed class FboNameParts
{
    public List<string> GenericPrefixes { get; set; } = [];

    public List<string> Suffixes { get; set; } = [];

    public List<string> PlaceStopWords { get; set; } = [];

    public List<string> ReservedNames { get; set; } = [];
}
