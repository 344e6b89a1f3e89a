/*
 * The garbage collector's latency, asked for by LANNETRO_GC_LOW_LATENCY=1 (or true): sustained
 * low latency, so long collections don't stall the window or a link while the sim flies. Apply
 * runs first thing in each process; Applied says whether it was asked and taken.
 */
using System.Runtime;

namespace BelveRo.App;

/// <summary>The collector's setting for this process.</summary>
public static class AppGc
{
    /// <summary>The environment variable that asks for low latency.</summary>
    public const string Variable = "LANNETRO_GC_LOW_LATENCY";

    /// <summary>Whether the setting asked for it and the collector took it.</summary>
    public static bool Applied { get; private set; }

    public static void Apply()
    {
        var asked = Environment.GetEnvironmentVariable(Variable);
        if (asked is not ("1" or "true" or "True" or "TRUE")) return;
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        Applied = GCSettings.LatencyMode == GCLatencyMode.SustainedLowLatency;
    }
}
