/*
 * Names one guest by looking up the culture mix for a region and home airport, then handing it to
 * the maker.
 */

namespace BelveRo.Core.Names;

/// <summary>Names one adult guest from the world around a departure. <paramref name="mixFor"/> reads
/// the culture mix for a region and home airport; <paramref name="options"/> supplies the female share
/// from the setup switches.</summary>
public sealed class ClientNamer(NameMaker maker, Func<string, string, CultureMix> mixFor, ClientCultureOptions options)
{
    /// <summary>
    /// The key, foreign share, couple flag and isTaken check pass straight through.
    /// </summary>
    public ClientName Name(string regionId, string homeIcao, string key, double foreignPercent,
        bool couple, Func<string, bool> isTaken)
        => maker.Client(mixFor(regionId, homeIcao), key, foreignPercent, options.FemalePercent, couple, isTaken);
}
