namespace BelveRo.Sim.Tracking;

/// <summary>
/// The bits of the pause state a simulator reports. The state is a bit mask, not a two-way flag.
/// </summary>
public static class SimPause
{
    /// <summary>The full pause.</summary>
    public const uint Full = 0x0001;

    /// <summary>The legacy pause.</summary>
    public const uint Legacy = 0x0002;

    /// <summary>The active pause.</summary>
    public const uint Active = 0x0004;

    /// <summary>A pause imposed by the simulator.</summary>
    public const uint Sim = 0x0008;

    /// <summary>
    /// True when neither <see cref="Full"/> nor <see cref="Legacy"/> is set in the state.
    /// </summary>
    public static bool PagesRun(uint flags) => (flags & (Full | Legacy)) == 0;
}
