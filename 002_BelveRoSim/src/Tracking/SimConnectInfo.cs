/*
 * What the start-up log and the status bar say about SimConnect on this machine: the version of
 * the managed library the program was built with, and whether the native SimConnect.dll it calls
 * into sits beside the program.
 */
using Microsoft.FlightSimulator.SimConnect;

namespace BelveRo.Sim.Tracking;

/// <summary>
/// The SimConnect libraries the program runs with.
/// </summary>
public static class SimConnectInfo
{
    /// <summary>The managed wrapper's assembly version, or "unknown".</summary>
    public static string ManagedWrapperVersion { get; } =
        typeof(SimConnect).Assembly.GetName().Version?.ToString() ?? "unknown";

    /// <summary>True when SimConnect.dll is in the program's folder, where the managed wrapper loads it from.</summary>
    public static bool NativeDllPresent => File.Exists(Path.Combine(AppContext.BaseDirectory, "SimConnect.dll"));
}
