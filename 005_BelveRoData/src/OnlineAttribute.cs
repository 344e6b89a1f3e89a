/*
 * Declares a marker attribute for methods, properties and events that carries a required run mode,
 * an optional reason and optional flags.
 */
namespace BelveRo.Data;

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Event)]
public sealed class OnlineAttribute : Attribute
{
    /// <summary>
    /// Only Run and Reason are set here; the other flags stay false or zero unless given as named
    /// arguments where the attribute is applied.
    /// </summary>
    public OnlineAttribute(OnlineRun run, string? reason = null) { Run = run; Reason = reason; }
    public OnlineRun Run { get; }
    public string? Reason { get; }
    public bool World { get; set; }
    public bool ReadOnly { get; set; }
    public bool Keep { get; set; }
    public int KeepSeconds { get; set; }
    public bool NotCached { get; set; }
    public bool Admin { get; set; }
    public bool Device { get; set; }
}
