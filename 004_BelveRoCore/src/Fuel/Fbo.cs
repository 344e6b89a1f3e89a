namespace BelveRo.Core.Fuel;

/// <summary>A fixed base operator - one line of <c>fbos.csv</c>.</summary>
public sealed record Fbo(
    string Id,
    string AirportIcao,
    string Name,
    string? DisplayNameOverride,
    FboTier Tier,
    bool HasSelfServe,
    IReadOnlySet<string> Services,
    bool IsGenerated,
    string? Chain = null);
