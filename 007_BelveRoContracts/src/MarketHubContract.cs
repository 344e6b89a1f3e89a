/*
 * Names the market hub's route and its three server-to-client messages, spelled by nameof so the
 * sent text equals the field name.
 */
namespace BelveRo.Contracts;

/// <summary>
/// The web's market SignalR hub (the wire's counterpart MarketHub.cs
/// — same hub name, method names and payloads as the shared wire, so one
/// client codepath serves every sim).
/// </summary>
public static class MarketHubContract
{
    /// <summary>
    /// Route under "/hubs/", matching the other web hubs.
    /// </summary>
    public const string Path = "/hubs/market";

    /// <summary>Server → client, once per sim tick while rates are open.</summary>
    public const string Watch = nameof(Watch);

    /// <summary>Server → client, when ColdTerritoryDropOff lands.</summary>
    public const string Unwatch = nameof(Unwatch);

    /// <summary>Server → client, when a rotation interval starts — the client refetches the current set; one query, no body.</summary>
    public const string RegionChanged = nameof(RegionChanged);

    /// <summary>
    /// A one-character literal rather than nameof, so renaming this field leaves "*" unchanged.
    /// </summary>
    public const string Everywhere = "*";
}
